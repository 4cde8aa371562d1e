// Stand-in for UnityEngine's Rigidbody, HingeJoint, ForceMode and CollisionDetectionMode (written from the plug-in's callers; not Unity's code).
namespace UnityEngine;

public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

// No simulation: the body holds its state, forces change its velocities and moves set the transform.
public class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public float angularDamping { get; set; } = 0.05f;
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        linearVelocity += Change(force, mode);
    }

    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        // Torque goes through the same mass-based Change as AddForce, so Force and Impulse torques
        // are divided by mass, whereas Unity divides them by the inertia tensor.
        angularVelocity += Change(torque, mode);
    }

    private Vector3 Change(Vector3 f, ForceMode mode) => mode switch
    {
        ForceMode.Force => f * (Time.fixedDeltaTime / mass),
        ForceMode.Acceleration => f * Time.fixedDeltaTime,
        ForceMode.Impulse => f / mass,
        _ => f,
    };

    public Vector3 GetPointVelocity(Vector3 worldPoint) =>
        linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

    // No simulation, so a body never sleeps.
    public void WakeUp() { }
}

public class HingeJoint : Component
{
    public float angle { get; set; }
    public Vector3 axis { get; set; } = Vector3.right;
}
