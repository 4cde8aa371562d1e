// Stand-in for the game's enemy parts: EnemyHealth, EnemyStateStunned, EnemyStateInvestigate, EnemyNavMeshAgent,
// EnemyVision, EnemyRigidbody, EnemyOnScreen and EnemyHunter (written from the plug-in's callers; not the game's code).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool dead;
    public Vector3 hurtDirection;

    public void Hurt(int damage, Vector3 direction)
    {
        if (dead) return;
        hurtDirection = direction;
        health -= damage;
        if (health <= 0) Death(direction);
    }

    public void Death(Vector3 direction)
    {
        dead = true;
        health = 0;
        hurtDirection = direction;
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        if (parent) parent.Despawn();
        else Destroy(gameObject);
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public bool stunned => stunTimer > 0f;

    public void Set(float time) => stunTimer = Mathf.Max(stunTimer, time);

    private void Update()
    {
        if (stunTimer > 0f) stunTimer -= Time.deltaTime;
    }
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public Vector3 onInvestigateTriggeredPosition;
    public bool onInvestigateTriggered;
    public bool onInvestigateTriggeredPathfindOnly;

    public void Set(Vector3 position, bool pathfindOnly = false)
    {
        onInvestigateTriggered = true;
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggeredPathfindOnly = pathfindOnly;
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public float DefaultSpeed, DefaultAcceleration;
    public float OverrideSpeed, OverrideAcceleration, OverrideTimer, StopTimer;

    private void Start()
    {
        if (!Agent) Agent = GetComponent<NavMeshAgent>();
        if (Agent && DefaultSpeed == 0f) DefaultSpeed = Agent.speed;
    }

    public void Stop(float time) => StopTimer = Mathf.Max(StopTimer, time);

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        OverrideSpeed = speed;
        OverrideAcceleration = acceleration;
        OverrideTimer = time;
    }

    // The agent runs at its default speed, the override's while one lasts, and not at all while stopped.
    private void Update()
    {
        if (StopTimer > 0f) StopTimer -= Time.deltaTime;
        if (OverrideTimer > 0f) OverrideTimer -= Time.deltaTime;
        if (Agent) Agent.speed = StopTimer > 0f ? 0f : OverrideTimer > 0f ? OverrideSpeed : DefaultSpeed;
    }
}

public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 15f;
    public float DisableTimer;
    // Keyed by PlayerAvatar.photonView.ViewID: seen this frame, and for how many frames in a row.
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();

    public void DisableVision(float time) => DisableTimer = Mathf.Max(DisableTimer, time);

    private void Update()
    {
        if (DisableTimer > 0f)
        {
            DisableTimer -= Time.deltaTime;
            return;
        }
        if (!GameDirector.instance) return;
        List<PlayerAvatar> seen = SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision(VisionDistance, transform.position);
        List<string> blind = EnemyDirector.instance ? EnemyDirector.instance.debugNoVision : null;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (!p || !p.photonView) continue;
            int id = p.photonView.ViewID;
            bool sees = seen != null && seen.Contains(p) && (blind == null || !blind.Contains(p.steamID));
            VisionTriggered[id] = sees;
            VisionsTriggered[id] = sees ? VisionsTriggered.GetValueOrDefault(id) + 1 : 0;
        }
    }

    public PlayerAvatar FirstSeen()
    {
        foreach (KeyValuePair<int, bool> entry in VisionTriggered)
            if (entry.Value)
            {
                PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(entry.Key);
                if (p) return p;
            }
        return null;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool grabbed;
    public GameObject touching;

    private void Start()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!enemy) enemy = Enemy.Of(this);
    }

    private void Update()
    {
        grabbed = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
    }

    private void OnCollisionStay(Collision other)
    {
        touching = other.gameObject;
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public float viewAngle = 90f;

    // On a player's screen: in front of the player's eyes, within the view angle.
    public bool GetOnScreen(PlayerAvatar _playerAvatar)
    {
        if (!_playerAvatar || !_playerAvatar.PlayerVisionTarget || !_playerAvatar.PlayerVisionTarget.VisionTransform) return false;
        Transform eye = _playerAvatar.PlayerVisionTarget.VisionTransform;
        return Vector3.Angle(eye.forward, transform.position - eye.position) <= viewAngle / 2f;
    }
}

public class EnemyHunter : MonoBehaviour
{
    public Vector3 investigatePoint;
    public bool investigatePointHasTransform;
    public Transform investigatePointTransform;
    public float investigateTransformRange = 2f;

    // Aims at the player whose eyes are nearest the point it investigates.
    public void InvestigateTransformGet()
    {
        investigatePointHasTransform = false;
        investigatePointTransform = null;
        if (!GameDirector.instance) return;
        float best = investigateTransformRange;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (!p || p.isDisabled || !p.PlayerVisionTarget || !p.PlayerVisionTarget.VisionTransform) continue;
            float d = Vector3.Distance(investigatePoint, p.PlayerVisionTarget.VisionTransform.position);
            if (d > best) continue;
            best = d;
            investigatePointHasTransform = true;
            investigatePointTransform = p.PlayerVisionTarget.VisionTransform;
        }
    }

    private void Update()
    {
        InvestigateTransformGet();
        if (investigatePointHasTransform) investigatePoint = investigatePointTransform.position;
    }
}
