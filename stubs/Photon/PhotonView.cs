// Stand-in for Photon.Pun's PhotonView (written from the plug-in's callers; not Photon's code).
// One process: RPC runs the named [PunRPC] method on this object's scripts at once, as the single player
// would receive it (All and MasterClient reach this process; Others reaches no one).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public class PhotonView : MonoBehaviour
{
    private static int lastViewID = 1000;
    private static readonly List<PhotonView> live = new List<PhotonView>();

    private int viewID;
    private Player owner;

    public int ViewID
    {
        get
        {
            if (viewID == 0) viewID = ++lastViewID;
            return viewID;
        }
        set => viewID = value;
    }

    // Only views the local player owns.
    public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

    public Player Owner
    {
        // An owner that was never set reads as the local player in this stub; in PUN a view with
        // no owner, such as a room object, reports a null Owner.
        get => owner ?? PhotonNetwork.LocalPlayer;
        set => owner = value;
    }

    public int OwnerActorNr => Owner?.ActorNumber ?? 0;

    public object[] InstantiationData { get; set; }

    private void Awake()
    {
        // A fresh id for every instance, so a copy never shares the id of its template.
        viewID = ++lastViewID;
        live.Add(this);
    }

    private void OnDestroy() => live.Remove(this);

    public static PhotonView Find(int viewID)
    {
        live.RemoveAll(v => v == null);
        return live.Find(v => v.ViewID == viewID);
    }

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        if (target is RpcTarget.Others or RpcTarget.OthersBuffered) return;
        parameters ??= Array.Empty<object>();
        var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, this);
        bool found = false;
        foreach (MonoBehaviour script in GetComponents<MonoBehaviour>())
        {
            for (Type t = script.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), false)) continue;
                    object[] args = Arguments(m.GetParameters(), parameters, info);
                    if (args == null) continue;
                    found = true;
                    try { m.Invoke(script, args); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
        }
        if (!found)
            Console.Error.WriteLine("PhotonView " + ViewID + " on " + name + ": no [PunRPC] method " + methodName + " taking " + parameters.Length + " argument(s).");
    }

    private static object[] Arguments(ParameterInfo[] ps, object[] given, PhotonMessageInfo info)
    {
        if (given.Length > ps.Length) return null;
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            Type type = ps[i].ParameterType;
            if (i < given.Length)
            {
                if (given[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(given[i])) return null;
                args[i] = given[i];
            }
            else if (i == ps.Length - 1 && type == typeof(PhotonMessageInfo))
                args[i] = info;
            else if (ps[i].HasDefaultValue)
                args[i] = ps[i].DefaultValue ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            else
                return null;
        }
        return args;
    }
}
