// Stand-in for the game's PhysGrabCart and PhysGrabHinge (written from the plug-in's callers; not the game's code).
using UnityEngine;

public class PhysGrabCart : MonoBehaviour
{
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken, closed, dead;
    public float closeDisableTimer;
    public Transform hingePoint;
    public HingeJoint joint;

    private void Awake()
    {
        if (!joint) joint = GetComponent<HingeJoint>();
        if (!hingePoint) hingePoint = transform;
    }

    private void Update()
    {
        if (closeDisableTimer > 0f) closeDisableTimer -= Time.deltaTime;
    }
}
