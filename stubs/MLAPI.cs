// Stand-in for MLAPI, which can't be had here: only the members EasyVCMLAPIStart calls. It opens no
// connection: starting only sets the role.
using UnityEngine;

namespace MLAPI {
  public class NetworkManager : MonoBehaviour {
    public static NetworkManager Singleton { get; private set; }
    public bool IsHost { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsClient { get; private set; }

    public NetworkManager() {
      Singleton = this;
    }

    public void StartHost() {
      IsHost = IsServer = IsClient = true;
    }

    public void StartClient() {
      IsClient = true;
    }
  }
}
