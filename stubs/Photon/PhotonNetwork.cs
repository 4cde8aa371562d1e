// Stand-in for Photon.Pun's PhotonNetwork (written from the plug-in's callers; not Photon's code).
// One process: the connection state is plain state the host or tests set.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    private static Player masterClient;

    public static bool InRoom { get; set; }
    public static bool IsMasterClient { get; set; }
    public static Player LocalPlayer { get; set; } = new Player(1, "Player", true);
    public static Room CurrentRoom { get; set; } = new Room("Room");

    // The local player while IsMasterClient; otherwise whoever the host names (none by default).
    public static Player MasterClient
    {
        get => IsMasterClient ? LocalPlayer : masterClient;
        set => masterClient = value;
    }

    public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);
}
