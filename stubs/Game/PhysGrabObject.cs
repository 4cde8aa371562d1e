// Stand-in for the game's PhysGrabObject, anything players can pick up (written from the plug-in's callers;
// not the game's code). Who holds it is kept in playerGrabbing (see PhysGrabber.Grab).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbed, grabbedLocal, dead;
    public PlayerAvatar lastPlayerGrabbing;
    public Vector3 centerPoint, midPoint;
    public float massOriginal;
    public float overrideIndestructibleTimer, overrideKinematicTimer;

    private void Awake()
    {
        Wire();
        if (rb) massOriginal = rb.mass;
        Points();
    }

    private void Start() => Wire();

    private void Wire()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (!roomVolumeCheck) roomVolumeCheck = GetComponentInChildren<RoomVolumeCheck>(true);
    }

    private void Points() => centerPoint = midPoint = rb ? rb.worldCenterOfMass : transform.position;

    internal void GrabbersChanged()
    {
        playerGrabbing.RemoveAll(g => !g);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Exists(g => g.playerAvatar && g.playerAvatar.isLocal);
        if (grabbed && playerGrabbing[playerGrabbing.Count - 1].playerAvatar)
            lastPlayerGrabbing = playerGrabbing[playerGrabbing.Count - 1].playerAvatar;
    }

    private void Update()
    {
        GrabbersChanged();
        Points();
        float dt = Time.deltaTime;
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer -= dt;
        if (overrideKinematicTimer > 0f && (overrideKinematicTimer -= dt) <= 0f && rb) rb.isKinematic = false;
    }

    public void OverrideIndestructible(float time) => overrideIndestructibleTimer = time;

    public void OverrideKinematic(float time)
    {
        overrideKinematicTimer = time;
        if (rb) rb.isKinematic = time > 0f;
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        Points();
    }

    public void DestroyPhysGrabObject()
    {
        if (dead) return;
        dead = true;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
            if (grabber) grabber.ReleaseObject(-1);
        Destroy(gameObject);
    }
}
