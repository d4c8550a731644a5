namespace MuckReforged
{
    // The native Join Lobby button opens the same server list as the menu's Join button.
    static class ModMenuPanel
    {
        internal const int SaveServers = Panel.Join;
    }
}
