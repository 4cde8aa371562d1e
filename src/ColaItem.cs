using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

/// <summary>SCP-207: a can drunk one mouthful at a time.</summary>
internal class ColaItem : MonoBehaviour
{
    private PhotonView photonView;
    private ItemToggle itemToggle;
    private PhysGrabObject physGrabObject;
    private ItemAttributes itemAttributes;
    private ItemBattery battery;

    private bool used;
    private float nextDrink;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemAttributes = GetComponent<ItemAttributes>();
        battery = GetComponent<ItemBattery>();
    }

    /// <summary>Battery drained by one mouthful: one bar when a battery is known, all of it otherwise.</summary>
    private float DrinkCost => 100f / (battery ? Mathf.Max(1, battery.batteryBars) : 1);

    private void Start()
    {
        var valuable = GetComponent<NotValuableObject>();
        if (valuable)
            valuable.hasHealth = false;
    }

    private void Update()
    {
        // Only the host decides a drink; other machines get it through DrinkRPC. `used` stops a
        // spent can being drunk again before DestroySoon removes it.
        if (used || !SemiFunc.IsMasterClientOrSingleplayer() || !itemToggle || !itemToggle.toggleState)
            return;

        var player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);

        // Consume the toggle so one press is one drink.
        itemToggle.ToggleItem(false, -1);

        if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop || !player || player.isDisabled)
            return;
        if (Time.time < nextDrink)
            return;
        // The three-second cooldown starts only when a drink goes through.
        nextDrink = Time.time + 3f;

        // The can drains with every mouthful; the last one empties it for good.
        bool last = true;
        if (battery)
        {
            float left = battery.batteryLife - DrinkCost;
            // The can counts as empty once less than half a mouthful is left, so float rounding
            // leaves no sliver. With 3 bars each sip costs 33.33, and the third sip leaves about
            // 0, so it is the last.
            last = left < DrinkCost * 0.5f;
            battery.batteryLife = last ? 0f : left;
        }

        if (SemiFunc.IsMultiplayer())
            photonView.RPC("DrinkRPC", RpcTarget.All, player.photonView.ViewID, last);
        else
            DrinkRPC(player.photonView.ViewID, last);

        if (!last)
            return;

        // Spent: the can leaves the run and disappears.
        used = true;
        if (StatsManager.instance && itemAttributes)
            StatsManager.instance.ItemRemove(itemAttributes.instanceName);
        StartCoroutine(DestroySoon());
    }

    private IEnumerator DestroySoon()
    {
        yield return new WaitForSeconds(0.25f);
        if (physGrabObject)
            physGrabObject.DestroyPhysGrabObject();
    }

    [PunRPC]
    private void DrinkRPC(int playerViewID, bool last, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;

        // The empty closes the gate on every machine.
        if (last)
            used = true;

        var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (!player)
            return;

        // Every screen hears it: the sound plays on the drinker's avatar.
        SlAssets.Play(ColaBuilder.DrinkSound, player.transform.position, player.transform, 0.9f, 15f);
        // Only the drinker's own machine releases the can and gains the effect. ColaEffect follows
        // the local player.
        if (!player.isLocal)
            return;

        // Let go of the empty can.
        if (last && player.physGrabber)
        {
            if (SemiFunc.IsMultiplayer())
                player.physGrabber.OverrideGrabRelease(photonView.ViewID, 1f);
            else
                player.physGrabber.ReleaseObject(photonView.ViewID, 1f);
        }

        ColaEffect.Drink();
    }
}

/// <summary>
/// What the drinker lives with: more speed and full stamina per stack,
/// paid for in health every few seconds.
/// </summary>
internal class ColaEffect : MonoBehaviour
{
    /// <summary>Outlives the avatar it sits on. Null when nobody has downed one.</summary>
    private static ColaEffect instance;

    private int stacks;
    private float timeLeft;
    private float drainOwed;
    private float drainTick;
    private PlayerController controller;

    private const float DrainEvery = 4f;

    /// <summary>Takes the effect off the local player.</summary>
    internal static void Cure()
    {
        if (!instance)
            return;
        instance.stacks = 0;
        instance.drainOwed = 0f;
    }

    internal static void Drink()
    {
        if (!instance)
        {
            var host = new GameObject("SCPItems SCP-207 Effect");
            // Survives scene loads, so the effect carries across levels.
            DontDestroyOnLoad(host);
            instance = host.AddComponent<ColaEffect>();
        }
        instance.Add();
    }

    private void Add()
    {
        // A different PlayerController means the stacks and debt belonged to an earlier avatar, so
        // they start over.
        if (controller != PlayerController.instance)
        {
            stacks = 0;
            drainOwed = 0f;
        }
        controller = PlayerController.instance;

        // Capped at ColaMaxStacks, and at least 1 even if that is set to zero or below. Every
        // drink resets the timer to the full ColaSeconds rather than adding to it.
        stacks = Mathf.Min(stacks + 1, Mathf.Max(1, Plugin.ColaMaxStacks.Value));
        timeLeft = Plugin.ColaSeconds.Value;
        // Drinking also postpones the next health payment by a full DrainEvery.
        drainTick = DrainEvery;
    }

    private void Update()
    {
        if (stacks <= 0)
            return;

        var controller = PlayerController.instance;
        var player = controller ? controller.playerAvatarScript : null;

        // Stacks drop to zero but the health debt stays. It is kept if the same controller drinks
        // again.
        if (controller != this.controller || !player || player.isDisabled || player.deadSet)
        {
            stacks = 0;
            return;
        }

        timeLeft -= Time.deltaTime;
        if (timeLeft <= 0f)
        {
            stacks = 0;
            return;
        }

        // No speed boost inside fog.
        if (!FogCloud.Inside(player.transform.position))
            controller.OverrideSpeed(1f + Plugin.ColaSpeedPerStack.Value * stacks, 0.2f);

        // Stamina stays full.
        controller.EnergyCurrent = controller.EnergyStart;

        // The health drain builds up and is paid in whole points every few seconds.
        drainOwed += Plugin.ColaDrainPerStack.Value * stacks * Time.deltaTime;
        drainTick -= Time.deltaTime;
        if (drainTick <= 0f)
        {
            drainTick = DrainEvery;
            // Only whole points are paid, and the fraction carries over. Example: 0.5 per stack
            // with 2 stacks over 4 s owes 4.
            int pay = Mathf.FloorToInt(drainOwed);
            if (pay > 0 && player.playerHealth)
            {
                drainOwed -= pay;
                player.playerHealth.Hurt(pay, false);
            }
        }
    }

    /// <summary>One thin readout: stacks and time left.</summary>
    private void OnGUI()
    {
        if (Build.MenuOpen)
            return;
        // Drawn only on Repaint, once per frame instead of once per GUI event.
        if (stacks <= 0 || Event.current.type != EventType.Repaint)
            return;

        // Rounded up, so 0.3 s still shows 0:01. 75 s shows 1:15.
        int seconds = Mathf.CeilToInt(timeLeft);
        string text = $"SCP-207 ×{stacks}   {seconds / 60}:{seconds % 60:00}";

        var style = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.Max(12, Screen.height / 55),
            fontStyle = FontStyle.Bold
        };
        var at = new Rect(Screen.width * 0.02f, Screen.height * 0.8f, Screen.width * 0.3f, style.fontSize * 2f);

        // Soda red, with a dark shadow behind so any wall stays readable.
        style.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
        GUI.Label(new Rect(at.x + 2f, at.y + 2f, at.width, at.height), text, style);
        style.normal.textColor = new Color(0.95f, 0.35f, 0.3f, 0.95f);
        GUI.Label(at, text, style);
    }
}
