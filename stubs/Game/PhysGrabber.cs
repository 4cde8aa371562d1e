// Stand-in for the game's PhysGrabber, a player's grabbing hand (written from the plug-in's callers;
// not the game's code). Grab is the host's hook for "this player picks that object up".
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public Transform physGrabPoint;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabDisableTimer;

    // Host/test hook: this player takes hold of obj (refused while grabbing is disabled).
    public bool Grab(PhysGrabObject obj)
    {
        if (!obj || grabDisableTimer > 0f) return false;
        if (grabbedPhysGrabObject) ReleaseObject(-1);
        grabbedPhysGrabObject = obj;
        grabbed = true;
        if (!obj.playerGrabbing.Contains(this)) obj.playerGrabbing.Add(this);
        obj.GrabbersChanged();
        return true;
    }

    public void ReleaseObject(int viewID, float disableTimer = 0f)
    {
        PhysGrabObject obj = grabbedPhysGrabObject;
        if (obj && viewID >= 0 && obj.photonView && obj.photonView.ViewID != viewID) return;
        grabbedPhysGrabObject = null;
        grabbed = false;
        grabDisableTimer = Mathf.Max(grabDisableTimer, disableTimer);
        if (!obj) return;
        obj.playerGrabbing.Remove(this);
        obj.GrabbersChanged();
    }

    public void OverrideGrabRelease(int viewID, float disableTimer = 0f) => ReleaseObject(viewID, disableTimer);

    public void OverrideGrabDisable(float time)
    {
        ReleaseObject(-1, time);
    }

    private void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
    }

    private void OnDestroy() => ReleaseObject(-1);
}
