namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Values here are shared by every client of the protocol, so a change to any of them has to be
    /// made on the other side of the connection as well.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Peers on a different protocol version can misread messages, so raise this whenever a
        /// message or command layout changes.
        /// </summary>
        public const int ProtocolVersion = 3;
        public const int BufferSize = 1024; // How many bytes we read from a web socket at a time. See https://developer.mozilla.org/en-US/docs/WebSockets/Writing_WebSocket_servers.
        public const string WebSocketSubProtocol = "explorer"; // Needed in Firefox web GL builds https://stackoverflow.com/questions/47697980/unity-5-6-web-gl-build-failing-using-websocket-sharp

        // Used when physically testing with VR headsets enabled. Should match what is in web-server/middle-server/test-rooms.json
        public static readonly string[] TestRoomIds = new[] { "2017BC2A-5054-4307-99E8-92D2867D0FC2", "674611E3-4205-47DC-97B9-2F71B8B3714B", "6BFBAC55-A2AE-4537-AD9D-61D33244ACB0", "C738C90C-52B8-4763-AE26-B461BACCA7B6", "762136BB-FF48-4BC1-B095-64846773BB96", "09D7B4AB-A917-4D92-89CC-A58FE936D51E", "F8B0146D-09B0-4E02-9A6D-0BA1132377A4", "E80B5061-9606-442F-A6FF-FCF826BFA21B", "84821599-83D9-4A7A-99F7-CFA2D60AA181", "1A9FE9C2-2DB1-4747-9D34-C33FA3FC0982" };
    }

    /// <summary>
    /// The numeric values travel over the wire, so existing numbers must never be reordered or
    /// reused; only append new ones.
    /// </summary>
    public enum MessageType
    {
        PlayerState = 0,
        FullState = 1,
        Command = 2,
        UserMessage = 3,
        Startup = 4,
        AuthChallenge = 5,
        AuthResponse = 6,
        Disconnect = 7,
        SceneObjectUpdate = 8,
    }

    /// <summary>
    /// Numbered in one sequence across all groups, so a new command takes the next free number (20)
    /// rather than one inside its group.
    /// </summary>
    public enum CommandTypes
    {
        // Presentation
        Presenter = 0,
        ChangeState = 1,
        Lesson = 2,
        HideDisplay = 3,

        // Tools
        ToolLaserPointerTargetUpdated = 4,

        // Scene objects
        DummySceneObjectMoveStarted = 5,
        DummySceneObjectMoveEnded = 6,
        SceneObjectMoveStarted = 7,
        SceneObjectMoveEnded = 8,
        StateDataChanged = 9,
        TriggerAction = 10,
        DrawingShapeAdded = 11,
        DrawingShapesCleared = 12,

        // Beacon commands
        GroupTeleport = 13,
        PlaceBeacon = 14,
        BeaconLightsEnabled = 15,
        RemoveBeacon = 16,

        // Global Moderator commands
        KickUser = 17,
        MuteUser = 18,
        InviteUser = 19,
    }
}
