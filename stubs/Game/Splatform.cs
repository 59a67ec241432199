// Plain stand-in for the game's platform layer (Splatform): a platform and a user's ID on it,
// written and read as "Platform_ID".
namespace Splatform
{
    public struct Platform
    {
        public string Name;
        public Platform(string name) { Name = name; }
        public override string ToString() => Name ?? "";
    }

    public struct PlatformUserID
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public static bool TryParse(string text, out PlatformUserID id)
        {
            id = default;
            int split = text == null ? -1 : text.IndexOf('_');
            if (split <= 0 || split == text.Length - 1) return false;
            id = new PlatformUserID(new Platform(text.Substring(0, split)), text.Substring(split + 1));
            return true;
        }

        public override string ToString() => m_platform + "_" + m_userID;
    }
}
