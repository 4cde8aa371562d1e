// Stand-in for the game's ParticleScriptExplosion and ParticlePrefabExplosion (written from the plug-in's callers;
// not the game's code). Spawn puts an explosion object at the spot whose HurtCollider, on the host, hits every
// player and enemy within size metres.
using UnityEngine;

public class ParticleScriptExplosion : MonoBehaviour
{
    public GameObject explosionPrefab;
    public float lifetime = 3f;
    public PlayerAvatar playerCausingHurtOverride;

    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMultiplier = 1f,
        bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f, float extra = 0f)
    {
        GameObject go = explosionPrefab ? Instantiate(explosionPrefab, position, Quaternion.identity) : new GameObject("Explosion");
        go.transform.position = position;
        go.transform.localScale = Vector3.one * size;
        ParticlePrefabExplosion explosion = go.GetComponent<ParticlePrefabExplosion>();
        if (!explosion) explosion = go.AddComponent<ParticlePrefabExplosion>();
        if (!explosion.HurtCollider) explosion.HurtCollider = go.GetComponentInChildren<HurtCollider>(true);
        if (!explosion.HurtCollider) explosion.HurtCollider = go.AddComponent<HurtCollider>();
        HurtCollider hurt = explosion.HurtCollider;
        hurt.playerDamage = damage;
        hurt.enemyDamage = enemyDamage;
        Destroy(go, lifetime);
        if (onlyParticleEffect || !SemiFunc.IsMasterClientOrSingleplayer()) return explosion;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(size, position))
            hurt.Hit(player.gameObject);
        if (EnemyDirector.instance)
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
                if (parent && parent.Enemy && Vector3.Distance(parent.Enemy.transform.position, position) <= size)
                    hurt.Hit(parent.Enemy.gameObject);
        return explosion;
    }
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;
}
