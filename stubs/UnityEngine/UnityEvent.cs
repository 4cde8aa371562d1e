// Stand-in for UnityEngine.Events' UnityEvent and UnityAction (written from the plug-in's callers; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public class UnityEvent
{
    private readonly List<UnityAction> calls = new List<UnityAction>();

    public void AddListener(UnityAction call) => calls.Add(call);

    public void Invoke()
    {
        foreach (var call in calls.ToArray()) call();
    }
}
