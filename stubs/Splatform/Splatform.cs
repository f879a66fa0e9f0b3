// Stand-in for Splatform, the game's platform layer: the id of a user on a platform (as a map pin's author).
namespace Splatform
{
    public partial struct PlatformUserID
    {
        public string m_userID;

        public PlatformUserID(string userID) => m_userID = userID;

        public override string ToString() => m_userID ?? "";
    }
}
