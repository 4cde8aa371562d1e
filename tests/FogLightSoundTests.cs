// Issue 9: SCP-244 vases (fog), SCP-2176 bulb (blackouts), SCP-1576 phonograph, SCP-1056 resizer, SCP-178 glasses.
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace SCPItems.Tests;

public class FogLightSoundTests
{
    /// <summary>Hard knocks until the impact detector breaks it.</summary>
    private static void Smash(GameObject go)
    {
        // One step first lets the object set itself up before the knocks start.
        EngineLoop.Step();
        for (int i = 0; i < 10 && go; i++)
        {
            // A 10 m/s downward impact, repeated up to ten times. The loop stops as soon as the
            // object is destroyed.
            Physics.SendCollisionEnter(go, new Collision(null, Vector3.down * 10f));
            EngineLoop.Step();
        }
        Assert.False(go);
    }

    /// <summary>
    /// Lights are told apart by their exact x position. First throws if no light stands there.
    /// </summary>
    private static PropLight LightAt(float x) => LightManager.instance.propLights.First(l => l.transform.position.x == x);

    [Fact]
    public void LootVaseBrokenFreezesPlayerAndMonstersForFogSeconds()
    {
        var me = Boot.Level();
        // The near monster is about 2.8 m from the vase and the far one 20 m. Both start at speed
        // 5.
        var monster = Host.Monster(new Vector3(12f, 0f, 2f));
        var far = Host.Monster(new Vector3(30f, 0f, 0f));
        monster.GetComponent<NavMeshAgent>().speed = far.GetComponent<NavMeshAgent>().speed = 5f;
        var vase = Host.Loot("Valuable SCP-244-A", new Vector3(10f, 0.5f, 0f));
        me.transform.position = new Vector3(9f, 0f, 0f);
        Smash(vase);
        EngineLoop.Run(1.5f);
        var pc = PlayerController.instance;
        // In the fog the player moves at 0.4 speed, and a screen overlay is more than half opaque.
        // The near monster slows by the same factor, 5 × 0.4 = 2, while the far one keeps 5.
        Assert.Equal(0.4f, pc.overrideSpeedMultiplier);
        Assert.Contains(GUI.Textures, t => t.color.a > 0.5f);
        Assert.Equal(2f, monster.NavMeshAgent.Agent.speed, 3);
        Assert.Equal(5f, far.NavMeshAgent.Agent.speed);
        // At 25.5 s after the break, speeds are back to normal. By 30.5 s the cloud object is
        // gone.
        EngineLoop.Run(24f);
        Assert.Equal(1f, pc.overrideSpeedMultiplier);
        Assert.Equal(5f, monster.NavMeshAgent.Agent.speed);
        EngineLoop.Run(5f);
        Assert.False(Object.FindObjectOfType<FogCloud>());
    }

    [Fact]
    public void LootVaseDestroyedInExtractionPointFogsThere()
    {
        Boot.Level();
        var vase = Host.Loot("Valuable SCP-244-A", new Vector3(40f, 0.5f, 0f));
        EngineLoop.Step();
        // Destroyed directly instead of smashed, inside the extraction point at x = 40, it still
        // leaves a cloud there.
        vase.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        EngineLoop.Step();
        var fog = Object.FindObjectOfType<FogCloud>();
        Assert.True(fog);
        Assert.Equal(40f, fog.transform.position.x, 1);
    }

    [Fact]
    public void ShopVaseOpenedFogFollowsItThenHostDestroysIt()
    {
        var me = Boot.Level();
        var vase = Host.Item("Item SCP 244", new Vector3(1f, 0.5f, 0f));
        Host.Grab(me, vase);
        Host.PressUse();
        var fog = Object.FindObjectOfType<FogCloud>();
        Assert.True(fog);
        Assert.Equal(0.4f, PlayerController.instance.overrideSpeedMultiplier);
        vase.transform.position = new Vector3(20f, 0.5f, 0f);
        EngineLoop.Step();
        // The cloud follows the opened vase, 0.25 m above it.
        Assert.Equal(new Vector3(20f, 0.75f, 0f), fog.transform.position);
        // A second use adds no second cloud. The host destroys the vase within 25 s.
        Host.PressUse();
        Assert.Single(Object.FindObjectsOfType<FogCloud>());
        EngineLoop.Run(25f);
        Assert.False(vase);
    }

    [Fact]
    public void ColaBoostDoesNothingInsideFog()
    {
        var me = Boot.Level();
        var pc = PlayerController.instance;
        Host.Grab(me, Host.Item("Item SCP 244", new Vector3(1f, 0.5f, 1f)));
        Host.PressUse();
        // Drunk inside the fog, so the boost's frame update comes after the fog's.
        Host.Grab(me, Host.Item("Item SCP 207", new Vector3(1f, 0.5f, 0f)));
        Host.PressUse();
        EngineLoop.Run(1f);
        // While the fog lasts, its 0.4 speed wins over the cola's boost.
        Assert.Equal(0.4f, pc.overrideSpeedMultiplier);
        EngineLoop.Run(26f);
        // After the fog ends, the boost takes hold and speed rises above 1.
        Assert.True(pc.overrideSpeedMultiplier > 1f);
    }

    [Fact]
    public void BulbBrokenDarkensLightsInRadiusAndBlindsMonstersNear()
    {
        var me = Boot.Level();
        var monster = Host.Monster(new Vector3(12f, 1f, 0f));
        EngineLoop.Run(0.1f);
        // Before the blackout, the monster at 2 m already targets this player.
        Assert.Equal(me, monster.TargetPlayerAvatar);
        Smash(Host.Loot("Valuable SCP-2176", new Vector3(10f, 0.5f, 0f)));
        EngineLoop.Run(1f);
        // Only lights near the bulb go dark: the one at x = 10 is off, the one at x = 30 stays at
        // 1. The nearby monster drops its target and its vision is disabled for a time.
        Assert.Equal(0f, LightAt(10f).lightComponent.intensity);
        Assert.True(LightAt(10f).turnedOff);
        Assert.Equal(1f, LightAt(30f).lightComponent.intensity);
        Assert.Null(monster.TargetPlayerAvatar);
        Assert.True(monster.Vision.DisableTimer > 0f);
        // Within 33 s the darkened light is back on.
        EngineLoop.Run(32f);
        Assert.Equal(1f, LightAt(10f).lightComponent.intensity);
        Assert.False(LightAt(10f).turnedOff);
    }

    [Fact]
    public void OverlappingBlackoutsKeepASharedLightDarkUntilTheLastEnds()
    {
        Boot.Level();
        Smash(Host.Loot("Valuable SCP-2176", new Vector3(10f, 0.5f, 0f)));
        EngineLoop.Run(10f);
        Smash(Host.Loot("Valuable SCP-2176", new Vector3(12f, 0.5f, 0f)));
        // At 34 s the first blackout alone would have ended, yet the shared light is still dark.
        // It comes back only by 44 s, after the second blackout ends.
        EngineLoop.Run(24f);
        Assert.Equal(0f, LightAt(10f).lightComponent.intensity);
        EngineLoop.Run(10f);
        Assert.Equal(1f, LightAt(10f).lightComponent.intensity);
    }

    [Fact]
    public void NearestPhonographCarriesDeadVoicesUntilRevived()
    {
        var me = Boot.Level(2);
        var other = GameDirector.instance.PlayerList.First(p => p != me);
        var far = Host.Item("Item SCP 1576", new Vector3(30f, 0.5f, 0f));
        var near = Host.Item("Item SCP 1576", new Vector3(1f, 0.5f, 0f));
        EngineLoop.Step();
        // The dead player's voice moves to the phonograph nearest this player: the one 1 m away,
        // not the one at 30 m.
        other.PlayerDeath();
        EngineLoop.Step();
        var vc = other.voiceChat;
        // It sits 0.35 m above the phonograph, fully 3D, with high-pass, distortion and echo
        // filters on.
        Assert.Equal(near.transform.position + Vector3.up * 0.35f, vc.transform.position);
        Assert.Equal(1f, vc.audioSource.spatialBlend);
        var high = vc.GetComponent<AudioHighPassFilter>();
        Assert.True(high.enabled && vc.GetComponent<AudioDistortionFilter>().enabled && vc.GetComponent<AudioEchoFilter>().enabled);
        // Over to the other, older phonograph: the voice keeps its filters there.
        me.transform.position = far.transform.position;
        EngineLoop.Step();
        Assert.Equal(far.transform.position + Vector3.up * 0.35f, vc.transform.position);
        Assert.True(high.enabled);
        // Reviving turns the filters off again.
        other.Revive(false);
        EngineLoop.Step();
        Assert.False(high.enabled);
    }

    [Fact]
    public void ResizerHalvesLootOnItsPlatesThenDoublesAndTheLootDecays()
    {
        var me = Boot.Level();
        var scale = Host.Item("Item SCP 1056", new Vector3(10f, 0f, 0f));
        // The loot sits 0.35 m up, on the resizer's plates.
        var loot = Host.Loot("Valuable SCP-244-A", new Vector3(10f, 0.35f, 0f));
        var pgo = loot.GetComponent<PhysGrabObject>();
        var value = loot.GetComponent<ValuableObject>();
        EngineLoop.Step();
        float mass = pgo.rb.mass, worth = value.dollarValueCurrent;
        Host.Grab(me, scale);
        Host.PressUse();
        // Half scale gives a quarter of the mass. A second use 2 s later restores both.
        Assert.Equal(0.5f, loot.transform.localScale.x);
        Assert.Equal(mass / 4f, pgo.rb.mass);
        EngineLoop.Run(2f);
        Host.PressUse();
        Assert.Equal(1f, loot.transform.localScale.x);
        Assert.Equal(mass, pgo.rb.mass);
        EngineLoop.Run(58f);
        // After 60 s the resized loot is worth 70 percent of its value, rounded to tens.
        Assert.Equal(Mathf.Round(worth * 0.7f / 10f) * 10f, value.dollarValueCurrent);
    }

    [Fact]
    public void ResizerWithNoLootInRangeSaysSoAndKeepsItsCharge()
    {
        var me = Boot.Level();
        var ui = ItemInfoUI.instance;
        var scale = Host.Item("Item SCP 1056", new Vector3(10f, 0f, 0f));
        // Loot 2 m away is out of reach, so the use fails with a message and no charge is spent.
        Host.Loot("Valuable SCP-244-A", new Vector3(12f, 0.5f, 0f));
        Host.Grab(me, scale);
        Host.PressUse();
        Assert.Contains("SCP-1056: no loot close enough", ui.messages);
        Assert.Equal(100f, scale.GetComponent<ItemBattery>().batteryLife);
    }

    [Fact]
    public void GlassesShowMonstersInRedWithTintThenCoolDownAndKnockEarlyUseOutOfHand()
    {
        var me = Boot.Level();
        var renderer = Host.Monster(new Vector3(30f, 0f, 0f)).GetComponent<MeshRenderer>();
        var glasses = Host.Item("Item SCP 178", new Vector3(1f, 0.5f, 0f));
        Host.Grab(me, glasses);
        // Using the glasses puts them on and frees the hand. Monsters get an extra see-through
        // material, and two tint overlays appear.
        Host.PressUse();
        EngineLoop.Run(1f);
        Assert.False(glasses.GetComponent<PhysGrabObject>().grabbed);
        Assert.Equal("SCP-178 See-through", renderer.sharedMaterials.Last().name);
        var tint = Object.FindObjectsOfType<RawImage>().Where(i => i.name is "SCP-178 Red" or "SCP-178 Cyan").ToList();
        Assert.Equal(2, tint.Count(i => i.enabled));
        // After 21 s both the material and the tint are gone. A use straight after that knocks the
        // glasses out of the hand without marking anything.
        EngineLoop.Run(20f);
        Assert.Single(renderer.sharedMaterials);
        Assert.DoesNotContain(tint, i => i.enabled);
        Host.Grab(me, glasses);
        Host.PressUse();
        Assert.False(glasses.GetComponent<PhysGrabObject>().grabbed);
        Assert.Single(renderer.sharedMaterials);
    }

    [Fact]
    public void GlassesWornByAnotherPlayerSitOnTheirHeadAndMarkNothingHere()
    {
        var me = Boot.Level(2);
        var other = GameDirector.instance.PlayerList.First(p => p != me);
        var renderer = Host.Monster(new Vector3(30f, 0f, 0f)).GetComponent<MeshRenderer>();
        var glasses = Host.Item("Item SCP 178", new Vector3(1f, 0.5f, 0f));
        // Toggling the item with the other player's view ID counts as that player wearing it.
        glasses.GetComponent<ItemToggle>().ToggleItem(true, other.photonView.ViewID);
        EngineLoop.Run(1f);
        // The glasses sit on the other player's head, but the monster here gains no extra
        // material.
        Assert.True(other.playerAvatarVisuals.attachPointTopHeadMiddle.Find("SCP-178 (worn)"));
        Assert.Single(renderer.sharedMaterials);
    }
}
