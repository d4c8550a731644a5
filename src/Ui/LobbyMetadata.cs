using Steamworks.Data;

namespace MuckReforged;

// Identifies a lobby as a Muck Reforged lobby; the browser lists only this protocol.
static class LobbyMetadata
{
    internal const string Protocol = "50";
    internal const string Version = "2.0.3";

    internal static void Apply(Lobby lobby)
    {
        lobby.SetData("MRProtocol", Protocol);
        lobby.SetData("MRVersion", Version);
    }
}
