namespace MuckReforged
{
    // Tabs of the character overlay; the first three index its colour slots.
    internal enum ReplayableCharacterRegion
    {
        Skin = 0,
        Hair = 1,
        Pants = 2,
        Eyes = 3
    }
}
