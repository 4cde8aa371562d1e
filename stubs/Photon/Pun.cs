// Stand-in for Photon.Pun's PunRPC, RpcTarget and PhotonMessageInfo (written from the plug-in's callers; not Photon's code).
using System;
using Photon.Realtime;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}

public enum RpcTarget
{
    All,
    Others,
    MasterClient,
    AllBuffered,
    OthersBuffered,
    AllViaServer,
    AllBufferedViaServer
}

public struct PhotonMessageInfo
{
    public PhotonMessageInfo(Player sender, PhotonView view)
    {
        Sender = sender;
        photonView = view;
    }

    public Player Sender { get; }
    public PhotonView photonView { get; }
}
