namespace MuckReforged
{
    internal static partial class SaveUiInputPause
    {
        // Pause owners; 925258 is the late-join gate, 925259 the checkpoint barrier.
        internal static class OwnerId
        {
            internal const int WorldRestore = 925260;
        }
    }
}
