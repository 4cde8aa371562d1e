// Stand-in for UnityEngine's Coroutine and yield instructions (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal Coroutine(MonoBehaviour owner) => Owner = owner;

    internal MonoBehaviour Owner { get; }
    internal Stack<IEnumerator> Stack { get; } = new();
    internal object Waiting { get; set; }
    internal double ResumeAt { get; set; }
    internal int YieldFrame { get; set; }
    internal int YieldFixedStep { get; set; }
    internal bool Done { get; set; }
}

public sealed class WaitForSeconds : YieldInstruction
{
    public WaitForSeconds(float seconds) => Seconds = seconds;

    internal float Seconds { get; }
}

public sealed class WaitForFixedUpdate : YieldInstruction { }

public sealed class WaitUntil : YieldInstruction
{
    public WaitUntil(Func<bool> predicate) => Predicate = predicate;

    internal Func<bool> Predicate { get; }
}
