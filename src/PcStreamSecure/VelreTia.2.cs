using System;

namespace PcStreamSecure
{
    /// <summary>
    /// What a session lets through, sent as a single policy line.
    /// </summary>
    public struct EnginePermissions
    {
        public bool Mouse;
        public bool Keyboard;
        public bool Gamepad;
        /// <summary>
        /// None has every flag false, so its Line is "policy 0 0 0"; mouse plus gamepad gives
        /// "policy 1 0 1".
        /// </summary>
        public static readonly EnginePermissions None = new EnginePermissions();

        // mouse/keyboard/gamepad, as 1/0 words
        public string Line() { return "policy " + (Mouse ? 1 : 0) + " " + (Keyboard ? 1 : 0) + " " + (Gamepad ? 1 : 0); }
    }

    public sealed class SessionInfo
    {
        public string DeviceId = "";
        public string DeviceName = "";
        public DateTime StartedUtc;
        public long SecondsLeft;
        public string Network = "";
        public bool Streaming;
    }
}
