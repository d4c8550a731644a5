namespace MuckReforged
{
    // Tabs of the ReforgedRuntime window: 0 public servers, 1 friends, 2 worlds.
    internal static class Panel
    {
        internal const int Join = 0;
        internal const int Worlds = 2;
    }
}
