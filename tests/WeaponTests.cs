// The weapons, SCP-1853 and SCP-458: each job run from the plug-in as the example loads it.
using System.Linq;
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class WeaponTests
{
    /// <summary>
    /// Spawn point shared by every test in the class.
    /// </summary>
    static readonly Vector3 Spot = new(10f, 1f, 0f);

    /// <summary>The hurt collider of a base item: its bullet's, else its own (a swing's, a beam's).</summary>
    static HurtCollider Template(string path)
    {
        var go = Resources.Load<GameObject>(path);
        var bullet = go.GetComponent<ItemGun>()?.bulletPrefab;
        return (bullet ? bullet : go).GetComponentInChildren<HurtCollider>(true);
    }

    /// <summary>A gun held by the local player; its muzzle looks down +z.</summary>
    static ItemGun HeldGun(PlayerAvatar player, string name)
    {
        var go = Host.Item(name, Spot);
        Host.Grab(player, go);
        return go.GetComponent<ItemGun>();
    }

    static Vector3 Ahead(ItemGun gun, float metres) => gun.gunMuzzle.position + gun.gunMuzzle.forward * metres;

    /// <summary>The level's monster given 1000 health, its body centred on <paramref name="at"/>.</summary>
    static EnemyHealth Monster(Vector3 at)
    {
        var health = Host.Monster(at + Vector3.down).GetComponent<EnemyHealth>();
        health.health = 1000;
        return health;
    }

    /// <summary>
    /// The disruptor holds its shot for a charge: no damage and a full battery at 2 s, then one hit
    /// of 160 for 20 battery by 2.3 s. The second shot, with the monster moved 5 m aside, hits the
    /// other player placed 0.9 m below the aim point for 80.
    /// </summary>
    [Fact]
    public void DisruptorChargesThenFiresOneHeavyShot()
    {
        var player = Boot.Level(2);
        var other = GameDirector.instance.PlayerList[1];
        var gun = HeldGun(player, "Item 3-X Particle Disruptor");
        var value = gun.GetComponent<ItemAttributes>().item.value;
        // The handgun's $16000-20000 times 1.8, rounded to thousands.
        Assert.Equal((29000f, 36000f), (value.valueMin * 4f, value.valueMax * 4f));
        var monster = Monster(Ahead(gun, 3f));

        Host.PressUse();
        EngineLoop.Run(2f);
        Assert.Equal(1000, monster.health);
        Assert.Equal(100f, gun.itemBattery.batteryLife);
        EngineLoop.Run(0.3f);
        Assert.Equal(1000 - 160, monster.health);
        Assert.Equal(80f, gun.itemBattery.batteryLife);

        monster.transform.position += Vector3.right * 5f;
        other.transform.position = Ahead(gun, 3f) - Vector3.up * 0.9f;
        Host.PressUse();
        EngineLoop.Run(2.4f);
        Assert.Equal(100 - 80, other.playerHealth.health);
    }

    /// <summary>
    /// An 8 m/s swing hits the monster for a normal swing and a player standing at the hurt
    /// collider for 20. After a charge, the next hit adds 250 and a stun of about 5 s on top of the
    /// swing; the hit after that is a plain swing again.
    /// </summary>
    [Fact]
    public void JailbirdSwingsAndChargedHit()
    {
        var player = Boot.Level(2);
        var other = GameDirector.instance.PlayerList[1];
        var bird = Host.Item("Item Jailbird", Spot);
        Host.Grab(player, bird);
        var battery = bird.GetComponent<ItemBattery>();
        var at = bird.GetComponentInChildren<HurtCollider>(true).transform.position;
        var monster = Monster(at);
        // A normal swing deals six times the stun baton's enemy damage.
        int swing = Template("Items/Item Melee Stun Baton").enemyDamage * 6;

        Host.Swing(bird, 8f);
        Assert.Equal(1000 - swing, monster.health);
        monster.transform.position += Vector3.right * 5f;
        other.transform.position = at - Vector3.up * 0.9f;
        Host.Swing(bird, 8f);
        Assert.Equal(100 - 20, other.playerHealth.health);
        other.transform.position = Vector3.zero;
        monster.transform.position -= Vector3.right * 5f;

        // Use charges it: one bar of four paid after a second, and the holder lunges forward.
        Host.PressUse();
        EngineLoop.Run(0.9f);
        Assert.Equal(100f, battery.batteryLife);
        // The bar is paid between 0.9 and 1.1 s after the press: 100 − 25 = 75.
        EngineLoop.Run(0.2f);
        Assert.Equal(75f, battery.batteryLife);
        Assert.Equal((18f, Vector3.forward), (PlayerController.instance.moveForceAmount, PlayerController.instance.moveForceDirection));

        Host.Swing(bird, 8f);
        Assert.Equal(1000 - swing - 250 - swing, monster.health);
        Assert.InRange(monster.GetComponent<EnemyStateStunned>().stunTimer, 4.9f, 5f);
        // Only the first hit of a charge is charged.
        Host.Swing(bird, 8f);
        Assert.Equal(1000 - swing - 250 - swing * 2, monster.health);
    }

    [Fact]
    public void JailbirdRefusesToChargeOnAnEmptyBattery()
    {
        var player = Boot.Level();
        var bird = Host.Item("Item Jailbird", Spot);
        Host.Grab(player, bird);
        var battery = bird.GetComponent<ItemBattery>();
        // Ten is less than the 25 that one bar costs, so the charge is refused: no battery is
        // taken and there is no lunge force.
        battery.batteryLife = 10f;
        Host.PressUse();
        EngineLoop.Run(1.2f);
        Assert.Equal(10f, battery.batteryLife);
        Assert.Equal(0f, PlayerController.instance.moveForceAmount);
    }

    /// <summary>
    /// After one press the Micro HID stays in BuildUp with its inward particles on and deals no
    /// damage for at least 2.3 s. By 2.6 s it fires for 2.5 times the laser's damage, rounded, and
    /// it keeps beaming until between 8.2 and 8.7 s after the press, when it goes idle.
    /// </summary>
    [Fact]
    public void MicroHidWindsUpThenBeams()
    {
        var player = Boot.Level();
        var gun = HeldGun(player, "Item Micro HID");
        var monster = Monster(Ahead(gun, 3f));
        var inward = gun.gunMuzzle.Find("SL FX charge inward").GetComponent<ParticleSystem>();

        Host.PressUse();
        EngineLoop.Run(2.3f);
        Assert.Equal((ItemGun.State.BuildUp, 1000), (gun.stateCurrent, monster.health));
        Assert.True(inward.isEmitting);
        EngineLoop.Run(0.3f);
        int beam = Mathf.RoundToInt(Template("Items/Item Gun Laser").enemyDamage * 2.5f);
        Assert.Equal((ItemGun.State.Shooting, 1000 - beam), (gun.stateCurrent, monster.health));
        Assert.False(inward.isEmitting);
        EngineLoop.Run(5.6f);
        Assert.Equal(ItemGun.State.Shooting, gun.stateCurrent);
        EngineLoop.Run(0.5f);
        Assert.Equal(ItemGun.State.Idle, gun.stateCurrent);
    }

    /// <summary>
    /// Two A7 shots land within one handgun delay, each for the handgun bullet's damage times 1.5,
    /// rounded. One COM-45 shot puts six pellets into a monster 2 m away, each for the shotgun
    /// pellet's damage times 1.3, rounded.
    /// </summary>
    [Fact]
    public void A7FiresFastAndHardCom45PelletsHitHarder()
    {
        var player = Boot.Level();
        var a7 = HeldGun(player, "Item A7");
        var monster = Monster(Ahead(a7, 2f));
        // A second shot 0.14 s after the first: inside the handgun's 0.25 s delay, past 0.45 of it.
        Host.PressUse();
        EngineLoop.Run(0.1f);
        Host.PressUse();
        int bullet = Template("Items/Item Gun Handgun").enemyDamage;
        Assert.Equal(1000 - 2 * Mathf.RoundToInt(bullet * 1.5f), monster.health);

        var com45 = HeldGun(player, "Item COM-45");
        monster = Monster(Ahead(com45, 2f));
        Host.PressUse();
        int pellet = Template("Items/Item Gun Shotgun").enemyDamage;
        Assert.Equal(1000 - 6 * Mathf.RoundToInt(pellet * 1.3f), monster.health);
    }

    /// <summary>
    /// The other player holds the bat. At 5 m/s the hit deals only the bat's own damage; at 7 m/s
    /// it adds a 300 explosion. The same fast swing 0.7 s later kills the local player standing at
    /// the hurt collider.
    /// </summary>
    [Fact]
    public void Scp2398ExplodesWhatAFastSwingHits()
    {
        var player = Boot.Level(2);
        var holder = GameDirector.instance.PlayerList[1];
        var bat = Host.Item(KoBat.PrefabName, Spot);
        Host.Grab(holder, bat);
        var at = bat.GetComponentInChildren<HurtCollider>(true).transform.position;
        var monster = Monster(at);
        int own = Template("Items/Item Melee Baseball Bat").enemyDamage;

        Host.Swing(bat, 5f);
        Assert.Equal(1000 - own, monster.health);
        Host.Swing(bat, 7f);
        Assert.Equal(1000 - own - 300 - own, monster.health);

        monster.transform.position += Vector3.right * 5f;
        player.transform.position = at - Vector3.up * 0.9f;
        EngineLoop.Run(0.7f);
        Host.Swing(bat, 7f);
        Assert.True(player.deadSet);
    }

    /// <summary>
    /// The drink takes half of the 100 battery and shows a 1:30 timer. The A7's kick afterwards is
    /// 0.3 of the first shot's while gunRecoilForce stays unchanged, so the steadying acts on the
    /// shot's velocity, not on the gun's recoil setting.
    /// </summary>
    [Fact]
    public void Scp1853SteadiesTheDrinkersGun()
    {
        var player = Boot.Level();
        var gun = HeldGun(player, "Item A7");
        var rb = gun.GetComponent<Rigidbody>();
        float recoil = gun.gunRecoilForce;
        Host.PressUse();
        float kick = rb.linearVelocity.magnitude;
        Assert.True(kick > 0f);

        var drink = Host.Item(Scp1853.PrefabName, Spot + Vector3.right);
        Host.Grab(player, drink);
        Host.PressUse();
        Assert.Contains("SCP-1853   1:30", GUI.Labels);
        Assert.Equal(50f, drink.GetComponent<ItemBattery>().batteryLife);

        Host.Grab(player, gun.gameObject);
        rb.linearVelocity = Vector3.zero;
        Host.PressUse();
        Assert.Equal(kick * 0.3f, rb.linearVelocity.magnitude, 3);
        Assert.Equal(recoil, gun.gunRecoilForce);
    }

    /// <summary>
    /// Use gives one slice; a second use 1 s later gives none, and a use 46 s after the first gives
    /// another. Eating a slice heals 15 and destroys it, and a use 1 s later heals nothing more.
    /// </summary>
    [Fact]
    public void Scp458BoxGivesSlicesThatHealOnce()
    {
        var player = Boot.Level();
        var box = Host.Loot("Valuable SCP-458", Spot);
        Host.Grab(player, box);
        Host.PressUse();
        Assert.Single(Object.FindObjectsOfType<PizzaSlice>());
        EngineLoop.Run(1f);
        Host.PressUse();
        Assert.Single(Object.FindObjectsOfType<PizzaSlice>());
        EngineLoop.Run(45f);
        Host.PressUse();
        var slices = Object.FindObjectsOfType<PizzaSlice>();
        Assert.Equal(2, slices.Length);

        player.playerHealth.health = 50;
        Host.Grab(player, slices[0].gameObject);
        Host.PressUse();
        Assert.Equal(65, player.playerHealth.health);
        Assert.True(slices[0] == null);
        EngineLoop.Run(1f);
        Host.PressUse();
        Assert.Equal(65, player.playerHealth.health);
        Assert.Single(Object.FindObjectsOfType<PizzaSlice>());
    }
}
