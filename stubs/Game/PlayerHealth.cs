// Stand-in for the game's PlayerHealth (written from the plug-in's callers; not the game's code).
// Hurts and heals; the player dies at 0. In one process HurtOther/HealOther apply at once.
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100, maxHealth = 100;
    public float invincibleTimer;

    private bool Dead => health <= 0 || (playerAvatar && playerAvatar.deadSet);

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (damage <= 0 || invincibleTimer > 0f || Dead) return;
        health = savingGrace && health > 1 && damage >= health ? 1 : Mathf.Max(0, health - damage);
        if (health == 0 && playerAvatar) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace = false, int enemyIndex = -1, bool hurtByHeal = false) =>
        Hurt(damage, savingGrace, enemyIndex, hurtByHeal);

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || Dead) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void HealOther(int healAmount, bool effect) => Heal(healAmount, effect);

    public void InvincibleSet(float time) => invincibleTimer = Mathf.Max(invincibleTimer, time);

    private void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
    }
}
