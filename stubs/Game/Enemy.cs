// Stand-in for the game's Enemy, EnemyParent, EnemyDirector and EnemySetup (written from the plug-in's callers;
// not the game's code). An enemy is an EnemyParent root with an Enemy below it; its parts (health, vision,
// stun, investigate, nav agent, rigidbody) are found under the same root when Enemy starts.
using System.Collections.Generic;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public PlayerAvatar TargetPlayerAvatar;
    public float DisableChaseTimer;

    public bool HasHealth, HasNavMeshAgent, HasRigidbody, HasStateInvestigate, HasStateStunned, HasVision;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyStateInvestigate StateInvestigate;
    public EnemyStateStunned StateStunned;
    public EnemyVision Vision;

    // The enemy a part belongs to: its EnemyParent's, else the nearest Enemy above it.
    public static Enemy Of(Component part)
    {
        EnemyParent parent = part.GetComponentInParent<EnemyParent>();
        return parent && parent.Enemy ? parent.Enemy : part.GetComponentInParent<Enemy>();
    }

    private void Start()
    {
        if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>();
        if (EnemyParent && !EnemyParent.Enemy) EnemyParent.Enemy = this;
        GameObject root = EnemyParent ? EnemyParent.gameObject : gameObject;
        if (!CenterTransform) CenterTransform = transform;
        if (!Health) Health = root.GetComponentInChildren<EnemyHealth>(true);
        if (!NavMeshAgent) NavMeshAgent = root.GetComponentInChildren<EnemyNavMeshAgent>(true);
        if (!Rigidbody) Rigidbody = root.GetComponentInChildren<EnemyRigidbody>(true);
        if (!StateInvestigate) StateInvestigate = root.GetComponentInChildren<EnemyStateInvestigate>(true);
        if (!StateStunned) StateStunned = root.GetComponentInChildren<EnemyStateStunned>(true);
        if (!Vision) Vision = root.GetComponentInChildren<EnemyVision>(true);
        HasHealth = Health;
        HasNavMeshAgent = NavMeshAgent;
        HasRigidbody = Rigidbody;
        HasStateInvestigate = StateInvestigate;
        HasStateStunned = StateStunned;
        HasVision = Vision;
    }

    // Chases the player its vision picked, unless chasing is held off or it is stunned.
    private void Update()
    {
        if (DisableChaseTimer > 0f)
        {
            DisableChaseTimer -= Time.deltaTime;
            TargetPlayerAvatar = null;
            return;
        }
        if (HasStateStunned && StateStunned && StateStunned.stunned) return;
        PlayerAvatar seen = HasVision && Vision ? Vision.FirstSeen() : null;
        if (seen) TargetPlayerAvatar = seen;
    }

    public void DisableChase(float time)
    {
        DisableChaseTimer = Mathf.Max(DisableChaseTimer, time);
        TargetPlayerAvatar = null;
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public Difficulty difficulty;
    public Enemy Enemy;
    public bool Spawned = true;
    public float SpawnedTimer;

    private void Awake()
    {
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>(true);
    }

    private void Update()
    {
        if (Spawned) SpawnedTimer += Time.deltaTime;
    }

    // Takes the enemy out of the level; it stays in EnemyDirector.enemiesSpawned, not spawned.
    public void Despawn()
    {
        Spawned = false;
        SpawnedTimer = 0f;
        if (Enemy) Enemy.gameObject.SetActive(false);
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    // steamIDs of players no enemy sees.
    public List<string> debugNoVision = new List<string>();

    private void Awake() => instance = this;
}

public class EnemySetup : ScriptableObject
{
    // Prefabs spawned together for this enemy (each with an EnemyParent).
    public List<GameObject> spawnObjects = new List<GameObject>();
}
