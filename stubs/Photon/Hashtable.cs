// Stand-in for ExitGames.Client.Photon's Hashtable (written from the plug-in's callers; not Photon's code).
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

public class Hashtable : Dictionary<object, object>
{
    public new object this[object key]
    {
        get => TryGetValue(key, out object value) ? value : null;
        set => base[key] = value;
    }
}
