// Stand-in for the game's HurtCollider (written from the plug-in's callers; not the game's code).
// Hit(target) applies one hit to what the collider touches: a monster, a player or a loose object. Shockwave is
// the shockwave grenade's wave.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage;
    public float playerDamageCooldown;
    public float playerTumbleForce;
    public bool enemyLogic = true;
    public int enemyDamage;
    public float enemyHitForce;
    public float physHitForce;

    public UnityEvent onImpactEnemy = new UnityEvent();
    public Enemy onImpactEnemyEnemy;
    public UnityEvent onImpactPlayer = new UnityEvent();
    public PlayerAvatar onImpactPlayerAvatar;

    private readonly Dictionary<PlayerAvatar, float> playerHitTimes = new Dictionary<PlayerAvatar, float>();

    private void OnTriggerEnter(Collider other) => Hit(other.gameObject);

    public void Hit(GameObject target)
    {
        if (!target) return;
        Vector3 direction = (target.transform.position - transform.position).normalized;

        EnemyRigidbody body = target.GetComponentInParent<EnemyRigidbody>();
        Enemy enemy = body && body.enemy ? body.enemy : target.GetComponentInParent<Enemy>();
        if (enemy)
        {
            if (!enemyLogic) return;
            onImpactEnemyEnemy = enemy;
            onImpactEnemy?.Invoke();
            if (enemyDamage > 0 && enemy.HasHealth && enemy.Health) enemy.Health.Hurt(enemyDamage, direction);
            if (enemyHitForce > 0f && enemy.Rigidbody && enemy.Rigidbody.rb)
                enemy.Rigidbody.rb.AddForce(direction * enemyHitForce, ForceMode.Impulse);
            return;
        }

        PlayerAvatar player = target.GetComponentInParent<PlayerAvatar>();
        if (!player)
        {
            PlayerTumble tumbling = target.GetComponentInParent<PlayerTumble>();
            if (tumbling) player = tumbling.playerAvatar;
        }
        if (player)
        {
            if (!playerLogic || player.isDisabled) return;
            if (playerHitTimes.TryGetValue(player, out float last) && Time.time - last < playerDamageCooldown) return;
            playerHitTimes[player] = Time.time;
            onImpactPlayerAvatar = player;
            onImpactPlayer?.Invoke();
            if (player.playerHealth && (playerKill || playerDamage > 0))
                player.playerHealth.Hurt(playerKill ? player.playerHealth.health : playerDamage, false);
            if (playerTumbleForce > 0f && player.tumble)
            {
                player.tumble.TumbleRequest(true, false);
                player.tumble.TumbleForce(direction * playerTumbleForce);
            }
            return;
        }

        PhysGrabObject loose = target.GetComponentInParent<PhysGrabObject>();
        if (loose && loose.rb && physHitForce > 0f) loose.rb.AddForce(direction * physHitForce, ForceMode.Impulse);
    }
}

// The shockwave grenade's wave: when it appears, on the host, its HurtCollider hits once each body its box
// reaches, then the wave goes.
public class Shockwave : MonoBehaviour
{
    private void Start()
    {
        Destroy(gameObject, 1f);
        HurtCollider hurt = GetComponentInChildren<HurtCollider>();
        Collider box = hurt ? hurt.GetComponent<Collider>() : null;
        if (!box || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var hit = new HashSet<Object>();
        foreach (Collider c in Physics.OverlapBox(box.bounds.center, box.bounds.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
        {
            Object body = c.attachedRigidbody;
            if (hit.Add(body ? body : c.gameObject)) hurt.Hit(c.gameObject);
        }
    }
}
