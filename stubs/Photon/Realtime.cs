// Stand-in for Photon.Realtime's Player and Room (written from the plug-in's callers; not Photon's code).
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public class Player
{
    public Player(int actorNumber, string nickName = null, bool isLocal = false)
    {
        ActorNumber = actorNumber;
        NickName = nickName;
        IsLocal = isLocal;
    }

    public int ActorNumber { get; set; }
    public string NickName { get; set; }
    public bool IsLocal { get; set; }
    public bool IsMasterClient => PhotonNetwork.MasterClient == this;

    public override string ToString() => "#" + ActorNumber + " '" + NickName + "'";
}

public class Room
{
    public Room(string name = null) => Name = name;

    public string Name { get; set; }
    public Hashtable CustomProperties { get; set; } = new Hashtable();

    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        // Values are written at once, and a null value is kept as a value; in Photon the room's
        // properties change when the server sends the update back, and a null value removes that
        // key.
        foreach (var pair in propertiesToSet)
            CustomProperties[pair.Key] = pair.Value;
        return true;
    }
}
