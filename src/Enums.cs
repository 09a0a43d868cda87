namespace V2T
{
    internal enum SortKey { Name, Players, Threat, Ship, Jumps, Region }

    internal enum ShipKind { Dart, Catamaran, Hammerhead, Other }

    internal enum HostMode { Start, Private, Public, Guest }

    internal enum HostAction { StartLobby, MakePublic, UpdateSettings, MakePrivate }

    /// <summary>Whether this machine hosts the session, joined it, or is in none.</summary>
    internal enum JoinSeat { Unknown, Host, Guest, Nowhere }

    internal enum JoinPhase { Settling, Failed, Done }

    internal enum LevelVerdict { Unknown, Welcome, Outside }
}
