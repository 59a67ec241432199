namespace Skald.Server
{
    /// <summary>
    /// What an announcement was said for: who it happened to, and what it involved, for its
    /// placeholders.
    /// </summary>
    internal struct Occasion
    {
        public string Player;
        public long PeerUid;
        public string Biome;
        public string Boss;
        public string Killer;
        public string Detail;

        /// <summary>
        /// Only the player and peer are set. Biome, Boss, Killer and Detail stay null until filled
        /// in by the caller.
        /// </summary>
        public static Occasion For(string player, long peerUid)
        {
            return new Occasion { Player = player, PeerUid = peerUid };
        }
    }
}
