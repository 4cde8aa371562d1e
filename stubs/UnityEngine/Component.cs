// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    private GameObject owner;

    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;

    public string tag { get => owner.tag; set => owner.tag = value; }

    internal void Bind(GameObject go) => owner = go;

    public bool CompareTag(string tag) => owner.CompareTag(tag);
    public T GetComponent<T>() => owner.GetComponent<T>();
    public Component GetComponent(Type type) => owner.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
    public T[] GetComponents<T>() => owner.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    private bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            isEnabled = value;
            if (this is MonoBehaviour mb) EngineLoop.EnabledChanged(mb);
        }
    }

    public bool isActiveAndEnabled => isEnabled && gameObject is not null && gameObject.activeInHierarchy;

    internal void SetEnabledSilently(bool value) => isEnabled = value;
}

public class MonoBehaviour : Behaviour
{
    internal bool Awoken { get; set; }
    internal bool Started { get; set; }
    // OnEnable has been delivered and OnDisable not since.
    internal bool IsOn { get; set; }
    internal List<Coroutine> Routines { get; } = new();

    public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
}
