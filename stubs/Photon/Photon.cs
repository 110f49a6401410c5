// Stand-in for Photon's networking: a view's network id and its owner, and whether the game is in a
// multiplayer room. No network is used.
namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;
        public bool IsMasterClient;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Set by the host while the game plays in a multiplayer room.</summary>
        public static bool InRoom;
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
        public Photon.Realtime.Player Owner;
    }
}
