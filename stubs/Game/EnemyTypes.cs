// Stand-in for the game's monster components and pack directors (written from the plug-in's callers; not the
// game's code). Each keeps the target it chases; UpdateState / UpdatePlayerTarget set state and target.
using UnityEngine;

public class EnemyAnimal : MonoBehaviour
{
    public PlayerAvatar playerTarget;
}

public class EnemyBangDirector : MonoBehaviour
{
    public static EnemyBangDirector instance;
    public PlayerAvatar playerTarget;

    private void Awake() => instance = this;
}

public class EnemyBirthdayBoy : MonoBehaviour
{
    public PlayerAvatar playerTarget;
}

public class EnemyBombThrower : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Notice, Attack, Leave, Stun, Despawn }

    public State currentState;
    public PlayerAvatar playerTarget;
    public EnemyBombThrowerHead head;

    public void UpdateState(State _state) => currentState = _state;

    public void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;
}

public class EnemyBombThrowerHead : MonoBehaviour
{
    public PlayerAvatar playerTarget;

    public void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;
}

public class EnemyDuck : MonoBehaviour
{
    public enum State
    {
        Idle, Roam, Investigate, Notice, GoToPlayer, MoveBackToNavmesh, Chase, Windup, Transform, Detransform,
        WaterAttackWindup, WaterAttack, WaterAttackDetransform, LungeAttackWindup, LungeAttack, Stun, Despawn
    }

    public State currentState;
    public PlayerAvatar playerTarget;

    public void UpdateState(State _state) => currentState = _state;
}

public class EnemyElsa : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    public float chaseTimer;
    public float chaseTimerMax = 10f;

    // The chase ends when its timer runs out.
    private void Update()
    {
        if (!playerTarget) return;
        chaseTimer += Time.deltaTime;
        if (chaseTimer < chaseTimerMax) return;
        playerTarget = null;
        chaseTimer = 0f;
    }
}

public class EnemyGnomeDirector : MonoBehaviour
{
    public static EnemyGnomeDirector instance;
    public PlayerAvatar playerTarget;

    private void Awake() => instance = this;
}

public class EnemyHeadGrabber : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    public bool nearbyHeadLogic;

    public void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;
}

public class EnemyHidden : MonoBehaviour
{
    public PlayerAvatar playerTarget;
}

public class EnemyShadow : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    public PlayerAvatar actualPlayerTarget;
    public bool annoyed;

    public void UpdatePlayerTarget(PlayerAvatar _player) => playerTarget = _player;
}

public class EnemySlowMouth : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Notice, Attack, AttachedWall, InspectParasite, ParasiteTick, Action, Action2, Float, Load, Stun, Despawn }

    public State currentState;
    public PlayerAvatar playerTarget;
    public float attachedTimer;

    public void UpdateState(State _state) => currentState = _state;

    // Attached to a wall until its timer runs out, then back to loading.
    private void Update()
    {
        if (currentState != State.AttachedWall) return;
        attachedTimer -= Time.deltaTime;
        if (attachedTimer <= 0f) UpdateState(State.Load);
    }
}

public class EnemySpinny : MonoBehaviour
{
    public PlayerAvatar playerTarget;
}

public class EnemyTricycle : MonoBehaviour
{
    public PlayerAvatar playerTarget;
    public PlayerAvatar isBlockedByPlayerAvatar;
}

public class EnemyValuableThrower : MonoBehaviour
{
    public PlayerAvatar playerTarget;
}

// Monster parts whose names do not start with Enemy.
public class FloaterAttackLogic : MonoBehaviour
{
}

public class Larva : MonoBehaviour
{
}

public class LarvaPimpleSpawner : MonoBehaviour
{
}

public class SlowWalkerAttack : MonoBehaviour
{
}
