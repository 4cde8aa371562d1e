/*
 * Registers a BepInEx plugin whose Awake builds the whole mod in a fixed order: it binds every
 * config entry into the static fields below, adds the helper components to the plugin's own
 * GameObject, applies the Harmony patches, and then runs each item builder. The static ConfigEntry
 * fields are the state the rest of the assembly shares, and reading `.Value` gives the current
 * setting. Many item sections are bound inside BindWeapons rather than in Awake's own body. Each
 * builder runs inside its own try/catch, so one that throws is logged and the next still runs.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SCPItems
{
    /// <summary>
    /// The GUID, name and version all come from the constants below. The hard dependency means
    /// BepInEx will not load this plugin unless REPOLib is present, and it loads REPOLib first.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, and the same string is the
        /// Harmony instance id at the patching step. Changing it detaches users' existing settings
        /// and gives the patches a different owner id.
        /// </summary>
        public const string Guid = "galletia.scpitems";
        public const string Name = "SCPItems";
        /// <summary>
        /// Read only by the BepInPlugin attribute in this file.
        /// </summary>
        public const string Version = "0.9.10";

        /// <summary>
        /// Assigned as the first step of Awake. Every error path in Awake and Try writes through
        /// it, so it must be set before any builder runs. It stays null until then.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The SCP-268 entries, bound in Awake. The seconds, cooldown and wear count each carry an
        /// AcceptableValueRange, so BepInEx clamps out-of-range values from the file into that
        /// range.
        /// </summary>
        internal static ConfigEntry<float> CapSeconds;
        internal static ConfigEntry<float> CapCooldown;
        internal static ConfigEntry<int> CapWearsPerCharge;
        internal static ConfigEntry<bool> CapBreakOnVoice;
        /// <summary>
        /// Min and max are clamped separately, each to 1000–200000. Nothing in this file keeps Min
        /// at or below Max.
        /// </summary>
        internal static ConfigEntry<int> CapPriceMin;
        internal static ConfigEntry<int> CapPriceMax;

        /// <summary>
        /// Several fields are declared per line, but each one is bound by its own Config.Bind call
        /// in Awake under the "SCP-018" section.
        /// </summary>
        internal static ConfigEntry<float> BallSeconds, BallWakeSpeed, BallMaxSpeed, BallScatter;
        internal static ConfigEntry<float> BallTargetChance, BallPlayerChance;
        internal static ConfigEntry<float> BallEnemyDamage, BallPlayerDamage;
        internal static ConfigEntry<bool> BallHurtsPlayers;
        internal static ConfigEntry<int> BallPriceMin, BallPriceMax;

        /// <summary>
        /// The SCP-207 entries. As the bindings show, stacks are capped at 1–10 and the per-stack
        /// speed at 0–1.
        /// </summary>
        internal static ConfigEntry<float> ColaSeconds;
        internal static ConfigEntry<int> ColaMaxStacks;
        internal static ConfigEntry<int> ColaDrinksPerBottle;
        internal static ConfigEntry<float> ColaSpeedPerStack;
        internal static ConfigEntry<float> ColaDrainPerStack;
        internal static ConfigEntry<int> ColaPriceMin;
        internal static ConfigEntry<int> ColaPriceMax;

        /// <summary>
        /// SCP-500 has only price entries here.
        /// </summary>
        internal static ConfigEntry<int> PillPriceMin;
        internal static ConfigEntry<int> PillPriceMax;

        /// <summary>
        /// The SCP-330 candy bowl entries, together with the candy and severed-arm loot values
        /// bound under the same section.
        /// </summary>
        internal static ConfigEntry<int> BowlSafeCandies;
        internal static ConfigEntry<int> BowlGreedDamage;
        internal static ConfigEntry<float> BowlPinkChance;
        internal static ConfigEntry<int> BowlPinkDamage;
        internal static ConfigEntry<int> BowlRedHeal;
        internal static ConfigEntry<int> BowlGreenHeal;
        internal static ConfigEntry<bool> BowlSpawns;
        internal static ConfigEntry<int> BowlCandiesMin;
        internal static ConfigEntry<int> BowlCandiesMax;
        internal static ConfigEntry<int> BowlValueMin;
        internal static ConfigEntry<int> BowlValueMax;
        /// <summary>
        /// Despite the names, all four are bound under the "SCP-330" section as CandyValue* and
        /// SeveredArmValue*.
        /// </summary>
        internal static ConfigEntry<int> CandyValueMin, CandyValueMax, ArmValueMin, ArmValueMax;

        /// <summary>
        /// Bound with plain string descriptions, so no range is enforced on these prices.
        /// </summary>
        internal static ConfigEntry<int> PhonoPriceMin, PhonoPriceMax;

        /// <summary>
        /// The SCP-244 entries. Only VaseSlow has a range (0.05–1); fog length and radius take any
        /// float from the file.
        /// </summary>
        internal static ConfigEntry<float> VaseFogSeconds, VaseFogRadius, VaseSlow;
        internal static ConfigEntry<bool> VaseInLevels;
        internal static ConfigEntry<int> VaseValueMin, VaseValueMax, VasePriceMin, VasePriceMax;

        /// <summary>
        /// The SCP-2176 bulb entries, none of them range-limited.
        /// </summary>
        internal static ConfigEntry<float> BulbSeconds, BulbRadius;
        internal static ConfigEntry<int> BulbValueMin, BulbValueMax;
        internal static ConfigEntry<bool> BulbInLevels;

        /// <summary>
        /// The SCP-1853 entries. SteadyRecoil is limited to 0–1 and SteadyDoses to 1–10.
        /// </summary>
        internal static ConfigEntry<float> SteadySeconds, SteadyRecoil;
        internal static ConfigEntry<int> SteadyDoses, SteadyPriceMin, SteadyPriceMax;

        /// <summary>
        /// The SCP-427 locket entries.
        /// </summary>
        internal static ConfigEntry<bool> LocketInLevels;
        internal static ConfigEntry<int> LocketValueMin, LocketValueMax, LocketHeal, LocketHurt;
        internal static ConfigEntry<float> LocketSafeSeconds;

        /// <summary>
        /// The two chances belong to different sections ("SCP-914" and "SCP-1162"), each ranged
        /// 0–1.
        /// </summary>
        internal static ConfigEntry<float> Machine914Chance, Machine1162Chance;
        internal static ConfigEntry<float> MachineVeryFineRisk;
        /// <summary>
        /// MachineValueMin/Max are bound under "SCP-914". HoleBloodPrice is bound under "SCP-1162"
        /// with the key EmptyHandDamage, so the file shows that key, not the field name.
        /// </summary>
        internal static ConfigEntry<int> MachineValueMin, MachineValueMax, HoleBloodPrice;

        /// <summary>
        /// These two flags and the pot and tomato entries below are bound in BindWeapons, not in
        /// Awake's body.
        /// </summary>
        internal static ConfigEntry<bool> PotInLevels, TomatoInLevels;
        /// <summary>
        /// These are bound in Awake under "SCP-131". PodAlwaysSpawn below goes to the "Testing"
        /// section instead.
        /// </summary>
        internal static ConfigEntry<float> PodChance, PodFollowRange, PodWarnRange, PodSpeed, PodHover;
        internal static ConfigEntry<int> PodValueMin, PodValueMax;
        internal static ConfigEntry<bool> PodAlwaysSpawn;
        internal static ConfigEntry<int> PotValueMin, PotValueMax, PotMaxSpills, PotMaxTier;
        internal static ConfigEntry<int> TomatoValueMin, TomatoValueMax, TomatoDamage;
        internal static ConfigEntry<float> PotCooldown, PotTiltAngle, TomatoRange, TomatoLoudness, TomatoValueLoss, TomatoWeight, TomatoPlayerCooldown;

        /// <summary>
        /// The weapon multipliers for A7 and COM-45 are all bound in BindWeapons.
        /// </summary>
        internal static ConfigEntry<float> A7DamageMult;
        internal static ConfigEntry<float> A7CooldownMult;
        internal static ConfigEntry<float> Com45DamageMult;
        internal static ConfigEntry<float> A7PlayerDamageMult, Com45PlayerDamageMult;

        /// <summary>
        /// Bound in BindWeapons under "Jailbird" with the key SwingMonsterDamageMultiplier.
        /// </summary>
        internal static ConfigEntry<float> JailbirdSwingMult;

        /// <summary>
        /// The SCP-348 entries, bound in BindWeapons between the SCP-504 ones.
        /// </summary>
        internal static ConfigEntry<bool> SoupInLevels;
        internal static ConfigEntry<int> SoupValueMin, SoupValueMax, SoupHeal;
        internal static ConfigEntry<float> SoupRange, SoupFillSeconds, SoupCooldown;

        /// <summary>
        /// The SCP-999 entries. Only the giggle interval has a range (2–120).
        /// </summary>
        internal static ConfigEntry<bool> JellyInLevels;
        internal static ConfigEntry<int> JellyValueMin, JellyValueMax, JellyHealHeld, JellyHealNear;
        internal static ConfigEntry<float> JellyRange, JellyGiggleSeconds, JellyGiggleHeard, JellyHopRange;

        /// <summary>
        /// Machine294Chance, CoffeeOrderRange, the coffee values and damages, and the cup prices
        /// all sit in the "SCP-294" section. The cup price keys are CupPriceMin/Max.
        /// </summary>
        internal static ConfigEntry<float> Machine294Chance, CoffeeOrderRange;
        internal static ConfigEntry<int> CoffeeValueMin, CoffeeValueMax, CoffeeNitrogenDamage, CoffeeAcidDamage, CupPriceMin, CupPriceMax;
        /// <summary>
        /// The SCP-714 ring entries.
        /// </summary>
        internal static ConfigEntry<int> RingValueMin, RingValueMax;
        internal static ConfigEntry<bool> RingInLevels;
        internal static ConfigEntry<float> RingDamageReduction, RingDrowsySeconds, RingSleepSeconds, RingSlowAtMost;
        /// <summary>
        /// The Bell* names span two sections. BellPriceMin/Max, BellRings, BellRange and BellSpeed
        /// are "SCP-662", while BellInLevels, BellValueMin/Max, BellEvery and BellVanishDistance
        /// are "SCP-513".
        /// </summary>
        internal static ConfigEntry<int> BellPriceMin, BellPriceMax, BellRings;
        internal static ConfigEntry<float> BellRange, BellSpeed;
        /// <summary>
        /// The SCP-529 entries.
        /// </summary>
        internal static ConfigEntry<bool> CatInLevels;
        internal static ConfigEntry<int> CatValueMin, CatValueMax;
        internal static ConfigEntry<float> CatSpeed, CatFollowRange;
        /// <summary>
        /// Each flag here belongs to a different section: Yarn is SCP-066, Bell is SCP-513, Mask is
        /// SCP-035, Score is SCP-012 and Alloy is SCP-148.
        /// </summary>
        internal static ConfigEntry<bool> YarnInLevels, BellInLevels, MaskInLevels, ScoreInLevels, AlloyInLevels;
        internal static ConfigEntry<int> MaskValueMin, MaskValueMax, ScoreValueMin, ScoreValueMax, ScoreDropsPerStage, AlloyValueMin, AlloyValueMax;
        /// <summary>
        /// MaskMinHealth and the MaskChoose/Sight/Hold/Voice/Fit/Drain entries are "SCP-035". The
        /// MaskSeconds and MaskPrice entries further down are a separate item, "SCP-1499".
        /// </summary>
        internal static ConfigEntry<int> MaskMinHealth;
        internal static ConfigEntry<float> MaskChooseMin, MaskChooseMax, MaskSightRange, MaskHoldSeconds, MaskVoiceEvery, MaskFit, MaskDrainSeconds, ScoreDrainSeconds, AlloyRange;
        internal static ConfigEntry<int> YarnValueMin, YarnValueMax;
        /// <summary>
        /// The SCP-066 entries. Speed and volume are ranged, and the others take any float.
        /// </summary>
        internal static ConfigEntry<float> YarnSpeed, YarnFollowRange, YarnAskRange, YarnAskEvery, YarnAnswerSeconds, YarnLoudness, YarnNoiseRange, YarnVolume;
        internal static ConfigEntry<int> BellValueMin, BellValueMax;
        internal static ConfigEntry<float> BellEvery, BellVanishDistance;

        /// <summary>
        /// The SCP-079 entries, bound in Awake. Only SummonLoss (0.05–1) and SummonMaxTier (1–3)
        /// are range-limited.
        /// </summary>
        internal static ConfigEntry<float> Ai079HelpSeconds, Ai079IdleSeconds;
        internal static ConfigEntry<bool> Ai079InLevels;
        internal static ConfigEntry<int> Ai079ValueMin, Ai079ValueMax, Ai079SummonMax, Ai079SummonMaxTier, Ai079SummonHits;
        internal static ConfigEntry<float> Ai079SummonLoss;

        /// <summary>
        /// The SCP-2398 bat entries.
        /// </summary>
        internal static ConfigEntry<float> BatSpeed;
        internal static ConfigEntry<int> BatEnemyDamage;
        internal static ConfigEntry<int> BatPriceMin, BatPriceMax;

        /// <summary>
        /// The SCP-458 pizza box entries.
        /// </summary>
        internal static ConfigEntry<bool> PizzaInLevels;
        internal static ConfigEntry<int> PizzaValueMin, PizzaValueMax, PizzaHeal;
        internal static ConfigEntry<float> PizzaCooldown;
        /// <summary>
        /// The SCP-1056 entries. Only DecayLoss is ranged (0–1).
        /// </summary>
        internal static ConfigEntry<float> ResizerRange, ResizerDecaySeconds, ResizerDecayLoss;
        internal static ConfigEntry<int> ResizerPriceMin, ResizerPriceMax;

        /// <summary>
        /// The SCP-178 glasses entries.
        /// </summary>
        internal static ConfigEntry<int> GlassesPriceMin, GlassesPriceMax;
        internal static ConfigEntry<float> GlassesSeconds, GlassesCooldown;
        /// <summary>
        /// These belong to "SCP-1499", not to the SCP-035 Mask* entries above.
        /// </summary>
        internal static ConfigEntry<float> MaskSeconds;
        internal static ConfigEntry<int> MaskPriceMin, MaskPriceMax;
        /// <summary>
        /// The SCP-2295 bear entries.
        /// </summary>
        internal static ConfigEntry<bool> BearInLevels;
        internal static ConfigEntry<int> BearValueMin, BearValueMax;
        /// <summary>
        /// The SCP-1025 book entries. BookReads is limited to 1–10.
        /// </summary>
        internal static ConfigEntry<int> BookReads, BookBurnDamage;
        internal static ConfigEntry<int> BookPriceMin, BookPriceMax;
        internal static ConfigEntry<float> BookOnsetSeconds;
        /// <summary>
        /// The SCP-063 entries.
        /// </summary>
        internal static ConfigEntry<float> BrushRange;
        internal static ConfigEntry<int> BrushValueMin, BrushValueMax;
        internal static ConfigEntry<bool> BrushInLevels;

        /// <summary>
        /// The "Testing" section flags. Their descriptions mark all three as host-only.
        /// </summary>
        internal static ConfigEntry<bool> StartWithItems;
        internal static ConfigEntry<bool> SpawnBowlAtStart;
        internal static ConfigEntry<bool> SpawnLootAtStart;

        /// <summary>
        /// The weapon entries, all bound first in BindWeapons. The price multipliers scale the
        /// vanilla weapon each one is described against.
        /// </summary>
        internal static ConfigEntry<float> DisruptorPriceMult;
        internal static ConfigEntry<float> JailbirdPriceMult;
        internal static ConfigEntry<float> HidPriceMult;

        /// <summary>
        /// Ranged 0–2.2, so the default of 2.2 is also the largest value allowed.
        /// </summary>
        internal static ConfigEntry<float> DisruptorChargeSeconds;
        internal static ConfigEntry<int> DisruptorEnemyDamage;
        internal static ConfigEntry<int> DisruptorPlayerDamage;

        /// <summary>
        /// The charged-hit and ordinary-swing damages are separate entries. The swing's monster
        /// damage is the multiplier at JailbirdSwingMult, not an int here.
        /// </summary>
        internal static ConfigEntry<int> JailbirdEnemyDamage;
        internal static ConfigEntry<int> JailbirdPlayerDamage;
        internal static ConfigEntry<int> JailbirdSwingPlayerDamage;
        internal static ConfigEntry<float> JailbirdChargeTime;
        internal static ConfigEntry<float> JailbirdLunge;
        internal static ConfigEntry<float> JailbirdStun;

        /// <summary>
        /// The Micro H.I.D. entries, none of them ranged.
        /// </summary>
        internal static ConfigEntry<float> HidWindUp;
        internal static ConfigEntry<float> HidBeamSeconds;
        internal static ConfigEntry<float> HidDamageMult;

        /// <summary>
        /// Unity calls this once when BepInEx adds the plugin component. Every other step in the
        /// mod's startup is sequenced from here.
        /// </summary>
        private void Awake()
        {
            // Must come first, because Try and the catch blocks below log through Log and would
            // throw on a null reference otherwise.
            Log = Logger;

            // Runs before the SCP-268 binds. Besides the weapons, it binds the SCP-019, 504, 348,
            // 999, 294, 714, 662, 529, 066, 513, 035, 012 and 148 sections.
            BindWeapons();

            // Config.Bind returns the entry for section and key. A value already in the file wins
            // over the default, and the range clamps it, so for example 200 in the file becomes
            // 120.
            CapSeconds = Config.Bind("SCP-268", "Seconds", 15f,
                new ConfigDescription("How long monsters ignore you while you wear the cap.",
                                      new AcceptableValueRange<float>(3f, 120f)));
            // Ranged 0–600, so a cooldown of 0 is allowed.
            CapCooldown = Config.Bind("SCP-268", "CooldownSeconds", 5f,
                new ConfigDescription("How long before the cap can be worn again after it comes off.",
                                      new AcceptableValueRange<float>(0f, 600f)));
            // Limited to 1–20 wears per full battery, so a stored 0 is clamped up to 1.
            CapWearsPerCharge = Config.Bind("SCP-268", "WearsPerCharge", 3,
                new ConfigDescription("How many times a full battery lets you wear the cap. Recharge it at the truck.",
                                      new AcceptableValueRange<int>(1, 20)));
            // This overload takes a string description and no AcceptableValueRange, which is
            // typical here for bools.
            CapBreakOnVoice = Config.Bind("SCP-268", "TalkingBreaksIt", true,
                "Host only. Speaking loud enough for monsters to hear takes the cap off.");
            // Both price bounds share the 1000–200000 range. A file with Min 20000 and Max 15000
            // passes both clamps unchanged.
            CapPriceMin = Config.Bind("SCP-268", "PriceMin", 12000,
                new ConfigDescription("Lowest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));
            CapPriceMax = Config.Bind("SCP-268", "PriceMax", 18000,
                new ConfigDescription("Highest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));

            // The SCP-018 section starts here. The seconds value is limited to 2–60.
            BallSeconds = Config.Bind("SCP-018", "Seconds", 10f, new ConfigDescription(
                "How long SCP-018 keeps speeding up once a hard throw wakes it.",
                new AcceptableValueRange<float>(2f, 60f)));
            // Ranged 2–20, while MaxSpeed below is ranged 10–60, so the two ranges overlap.
            BallWakeSpeed = Config.Bind("SCP-018", "WakeSpeed", 6f, new ConfigDescription(
                "How hard you have to throw it (metres per second) to wake it up. A gentle toss stays a normal ball.",
                new AcceptableValueRange<float>(2f, 20f)));
            // Limited to 10–60 m/s.
            BallMaxSpeed = Config.Bind("SCP-018", "MaxSpeed", 30f, new ConfigDescription(
                "Top speed in metres per second. Very high speeds can slip through thin walls.",
                new AcceptableValueRange<float>(10f, 60f)));
            // Ranged 0–1.5. The description gives 0 as pure mirror reflection and 1 as wild.
            BallScatter = Config.Bind("SCP-018", "BounceScatter", 0.6f, new ConfigDescription(
                "How far each bounce strays from a clean reflection. 0 = perfect mirror bounces (it ends up going back and forth in straight lines); 1 = wild.",
                new AcceptableValueRange<float>(0f, 1.5f)));
            // A probability from 0 to 1. The player chance below is described as being rolled
            // after this one.
            BallTargetChance = Config.Bind("SCP-018", "MonsterTargetChance", 0.15f, new ConfigDescription(
                "Chance each bounce sends it straight at a monster it can see.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Also a 0–1 probability, kept separate from the monster chance.
            BallPlayerChance = Config.Bind("SCP-018", "PlayerTargetChance", 0.05f, new ConfigDescription(
                "Chance each bounce sends it straight at a player it can see (thrower included). Rolled after the monster chance.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Damage scales with speed. At the default 3 and top speed 30 that is 90, and at the
            // range limits (20 per m/s, 60 m/s) it reaches 1200.
            BallEnemyDamage = Config.Bind("SCP-018", "MonsterDamage", 3f, new ConfigDescription(
                "Damage to a monster per metre per second of speed (at 30 m/s: 90).",
                new AcceptableValueRange<float>(0f, 20f)));
            // Gates whether the PlayerDamage below is applied at all.
            BallHurtsPlayers = Config.Bind("SCP-018", "HurtsPlayers", true,
                "Host only. SCP-018 hurts players it hits hard, the thrower included.");
            // At the default 1 and 30 m/s this is 30, and at the range limits (10 × 60) it reaches
            // 600.
            BallPlayerDamage = Config.Bind("SCP-018", "PlayerDamage", 1f, new ConfigDescription(
                "Damage to a player per metre per second of speed (at 30 m/s: 30).",
                new AcceptableValueRange<float>(0f, 10f)));
            // The same shop-price range as the other price entries.
            BallPriceMin = Config.Bind("SCP-018", "PriceMin", 8000,
                new ConfigDescription("Lowest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));
            BallPriceMax = Config.Bind("SCP-018", "PriceMax", 12000,
                new ConfigDescription("Highest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));

            // The SCP-207 section starts here. The duration is limited to 10–600 seconds.
            ColaSeconds = Config.Bind("SCP-207", "Seconds", 90f, new ConfigDescription(
                "How long the effect lasts after your last bottle.",
                new AcceptableValueRange<float>(10f, 600f)));
            // Limited to 1–10. By the description, bottles past the cap only refresh the timer.
            ColaMaxStacks = Config.Bind("SCP-207", "MaxStacks", 4, new ConfigDescription(
                "How many bottles stack. More bottles past this only refresh the timer.",
                new AcceptableValueRange<int>(1, 10)));
            // The description says a change only applies after a restart, so this value is fixed
            // once the item is built.
            ColaDrinksPerBottle = Config.Bind("SCP-207", "DrinksPerBottle", 4, new ConfigDescription(
                "How many drinks one bottle holds (shown as its bars). Takes effect after a restart.",
                new AcceptableValueRange<int>(1, 10)));
            // With the defaults, 4 stacks × 0.12 gives +48% movement speed.
            ColaSpeedPerStack = Config.Bind("SCP-207", "SpeedPerStack", 0.12f, new ConfigDescription(
                "Extra movement speed per stack (0.12 = +12%).",
                new AcceptableValueRange<float>(0f, 1f)));
            // With the defaults, 4 stacks × 0.5 drains 2 health a second, and the description
            // warns this can kill.
            ColaDrainPerStack = Config.Bind("SCP-207", "HealthDrainPerStack", 0.5f, new ConfigDescription(
                "Health lost per second per stack. It can kill you.",
                new AcceptableValueRange<float>(0f, 10f)));
            // The same 1000–200000 price range.
            ColaPriceMin = Config.Bind("SCP-207", "PriceMin", 4000,
                new ConfigDescription("Lowest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));
            ColaPriceMax = Config.Bind("SCP-207", "PriceMax", 6000,
                new ConfigDescription("Highest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));

            // The SCP-500 prices, with the same range as the other shops.
            PillPriceMin = Config.Bind("SCP-500", "PriceMin", 10000,
                new ConfigDescription("Lowest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));
            PillPriceMax = Config.Bind("SCP-500", "PriceMax", 15000,
                new ConfigDescription("Highest shop price, in dollars as the shop shows it.",
                                      new AcceptableValueRange<int>(1000, 200000)));

            // Ranged 1–10. The description says one candy past this count costs the player their
            // hands until the next level.
            BowlSafeCandies = Config.Bind("SCP-330", "SafeCandies", 2, new ConfigDescription(
                "Candies each player can eat per level. One more and they lose their hands (no grabbing, no flashlight) until the next level.",
                new AcceptableValueRange<int>(1, 10)));
            // Limited to 0–200. At 0, greed costs nothing in health.
            BowlGreedDamage = Config.Bind("SCP-330", "GreedDamage", 25, new ConfigDescription(
                "Damage for eating one candy too many.", new AcceptableValueRange<int>(0, 200)));
            // Rolled per candy. With the default 0.05 and a six-candy bowl, each candy
            // independently has a 5% chance.
            BowlPinkChance = Config.Bind("SCP-330", "PinkChance", 0.05f, new ConfigDescription(
                "Chance each candy in a bowl is pink (whoever eats it explodes). 0 = never.",
                new AcceptableValueRange<float>(0f, 1f)));
            // The description says monsters take three times this, which is 180 at the default 60.
            BowlPinkDamage = Config.Bind("SCP-330", "PinkExplosionDamage", 60, new ConfigDescription(
                "Damage the pink explosion does to players near the eater (monsters take three times this).",
                new AcceptableValueRange<int>(0, 300)));
            // The red candy heals at once, and green's heal below is described as spread over 20
            // seconds, so 40 works out to 2 a second.
            BowlRedHeal = Config.Bind("SCP-330", "RedHeal", 30, new ConfigDescription(
                "Health the red candy restores at once.", new AcceptableValueRange<int>(0, 200)));
            BowlGreenHeal = Config.Bind("SCP-330", "GreenHeal", 40, new ConfigDescription(
                "Health the green candy restores over 20 seconds.", new AcceptableValueRange<int>(0, 200)));
            // Host only, and read when building, per its description.
            BowlSpawns = Config.Bind("SCP-330", "BowlSpawnsInLevels", true,
                "Host only. The candy bowl turns up in levels as loot (with its candies). Takes effect after a restart.");
            // Min and max are each clamped to 1–12. Nothing here orders them.
            BowlCandiesMin = Config.Bind("SCP-330", "CandiesMin", 4, new ConfigDescription(
                "Fewest candies a bowl comes with.", new AcceptableValueRange<int>(1, 12)));
            BowlCandiesMax = Config.Bind("SCP-330", "CandiesMax", 6, new ConfigDescription(
                "Most candies a bowl comes with.", new AcceptableValueRange<int>(1, 12)));
            // Bowl values are limited to 100–50000, while the candy and arm values below allow 0.
            BowlValueMin = Config.Bind("SCP-330", "BowlValueMin", 1500, new ConfigDescription(
                "Lowest value of the bowl as loot, in dollars. Takes effect after a restart.",
                new AcceptableValueRange<int>(100, 50000)));
            BowlValueMax = Config.Bind("SCP-330", "BowlValueMax", 3000, new ConfigDescription(
                "Highest value of the bowl as loot, in dollars. Takes effect after a restart.",
                new AcceptableValueRange<int>(100, 50000)));
            CandyValueMin = Config.Bind("SCP-330", "CandyValueMin", 200, new ConfigDescription(
                "Lowest value of a candy as loot, in dollars. Takes effect after a restart.",
                new AcceptableValueRange<int>(0, 10000)));
            CandyValueMax = Config.Bind("SCP-330", "CandyValueMax", 500, new ConfigDescription(
                "Highest value of a candy as loot, in dollars. Takes effect after a restart.",
                new AcceptableValueRange<int>(0, 10000)));
            ArmValueMin = Config.Bind("SCP-330", "SeveredArmValueMin", 100, new ConfigDescription(
                "Lowest value of a severed arm as loot, in dollars. Takes effect after a restart.",
                new AcceptableValueRange<int>(0, 10000)));
            ArmValueMax = Config.Bind("SCP-330", "SeveredArmValueMax", 300, new ConfigDescription(
                "Highest value of a severed arm as loot, in dollars. Takes effect after a restart.",
                new AcceptableValueRange<int>(0, 10000)));

            // Bound with plain string descriptions, so no clamping applies and negative or swapped
            // bounds are kept as written.
            PhonoPriceMin = Config.Bind("SCP-1576", "PriceMin", 6000, "Lowest shop price, in dollars. Takes effect after a restart.");
            PhonoPriceMax = Config.Bind("SCP-1576", "PriceMax", 9000, "Highest shop price, in dollars. Takes effect after a restart.");

            // Neither the duration nor the radius has a range.
            VaseFogSeconds = Config.Bind("SCP-244", "FogSeconds", 25f, "How long the freezing fog lasts.");
            VaseFogRadius = Config.Bind("SCP-244", "FogRadius", 4.5f, "Radius of the fog, in metres.");
            // The only ranged SCP-244 entry. At 0.4, anyone in the fog moves at 40% speed.
            VaseSlow = Config.Bind("SCP-244", "SpeedInFog", 0.4f, new ConfigDescription(
                "Speed of players and monsters in the fog (1 = normal).", new AcceptableValueRange<float>(0.05f, 1f)));
            // Applies to SCP-244-A as loot. The prices below are for SCP-244-B in the shop.
            VaseInLevels = Config.Bind("SCP-244", "LootSpawnsInLevels", true,
                "SCP-244-A appears in levels as loot. Takes effect after a restart.");
            VaseValueMin = Config.Bind("SCP-244", "LootValueMin", 2000, "Lowest value of SCP-244-A as loot, in dollars. Takes effect after a restart.");
            VaseValueMax = Config.Bind("SCP-244", "LootValueMax", 4000, "Highest value of SCP-244-A as loot, in dollars. Takes effect after a restart.");
            VasePriceMin = Config.Bind("SCP-244", "PriceMin", 5000, "Lowest shop price of SCP-244-B, in dollars. Takes effect after a restart.");
            VasePriceMax = Config.Bind("SCP-244", "PriceMax", 8000, "Highest shop price of SCP-244-B, in dollars. Takes effect after a restart.");

            // The radius covers both the blackout and the confused monsters, per the description.
            BulbSeconds = Config.Bind("SCP-2176", "DarkSeconds", 30f, "How long the lights stay out.");
            BulbRadius = Config.Bind("SCP-2176", "Radius", 12f, "Radius of the blackout and the confused monsters, in metres.");
            BulbInLevels = Config.Bind("SCP-2176", "SpawnsInLevels", true, "The bulb appears in levels as loot. Takes effect after a restart.");
            BulbValueMin = Config.Bind("SCP-2176", "ValueMin", 1500, "Lowest value as loot, in dollars. Takes effect after a restart.");
            BulbValueMax = Config.Bind("SCP-2176", "ValueMax", 3000, "Highest value as loot, in dollars. Takes effect after a restart.");

            // The duration of a single dose.
            SteadySeconds = Config.Bind("SCP-1853", "Seconds", 90f, "How long one dose lasts.");
            // Limited to 0–1, so the effect can only reduce kick and spread.
            SteadyRecoil = Config.Bind("SCP-1853", "RecoilMultiplier", 0.3f, new ConfigDescription(
                "Gun kick and spread while it lasts (1 = normal).", new AcceptableValueRange<float>(0f, 1f)));
            // Limited to 1–10 doses, read when the bottle is built.
            SteadyDoses = Config.Bind("SCP-1853", "DosesPerBottle", 2, new ConfigDescription(
                "Doses per bottle. Takes effect after a restart.", new AcceptableValueRange<int>(1, 10)));
            SteadyPriceMin = Config.Bind("SCP-1853", "PriceMin", 4000, "Lowest shop price, in dollars. Takes effect after a restart.");
            SteadyPriceMax = Config.Bind("SCP-1853", "PriceMax", 6000, "Highest shop price, in dollars. Takes effect after a restart.");

            // The SCP-427 section starts here.
            LocketInLevels = Config.Bind("SCP-427", "SpawnsInLevels", true,
                "SCP-427 appears in levels as loot. Takes effect after a restart.");
            LocketValueMin = Config.Bind("SCP-427", "ValueMin", 3000, "Lowest value as loot, in dollars. Takes effect after a restart.");
            LocketValueMax = Config.Bind("SCP-427", "ValueMax", 6000, "Highest value as loot, in dollars. Takes effect after a restart.");
            // With the defaults, 20 safe seconds at 3 a second heal up to 60 health before the
            // 6-a-second damage begins.
            LocketHeal = Config.Bind("SCP-427", "HealPerSecond", 3, "Health healed each second while holding it.");
            LocketSafeSeconds = Config.Bind("SCP-427", "SafeSeconds", 20f, "Seconds you can hold it in one go before it starts changing you.");
            LocketHurt = Config.Bind("SCP-427", "HurtPerSecond", 6, "Damage each second once it's changing you (until you let go).");

            // A 0–1 chance per level. The description says this is an extra placement outside the
            // loot table.
            Machine914Chance = Config.Bind("SCP-914", "ChancePerLevel", 0.25f, new ConfigDescription(
                "Chance a level has SCP-914 (an extra, not from the loot table).", new AcceptableValueRange<float>(0f, 1f)));
            // Limited to 0–1. At 0.4, about two in five Very Fine runs destroy the loot.
            MachineVeryFineRisk = Config.Bind("SCP-914", "VeryFineExplodeChance", 0.4f, new ConfigDescription(
                "Chance that Very Fine blows the loot up instead of refining it.", new AcceptableValueRange<float>(0f, 1f)));
            // One value range is shared by both machines. The description says SCP-1162 is worth
            // half, so 6000–10000 gives it 3000–5000.
            MachineValueMin = Config.Bind("SCP-914", "ValueMin", 6000, "Lowest value of SCP-914 itself, in dollars (SCP-1162 is worth half). Takes effect after a restart.");
            MachineValueMax = Config.Bind("SCP-914", "ValueMax", 10000, "Highest value of SCP-914 itself, in dollars (SCP-1162 is worth half). Takes effect after a restart.");
            // Bound under its own "SCP-1162" section even though it is grouped with the 914
            // entries here.
            Machine1162Chance = Config.Bind("SCP-1162", "ChancePerLevel", 0.25f, new ConfigDescription(
                "Chance a level has SCP-1162 (an extra, not from the loot table).", new AcceptableValueRange<float>(0f, 1f)));
            HoleBloodPrice = Config.Bind("SCP-1162", "EmptyHandDamage", 25, "Damage for reaching in with nothing.");

            // One flag controls both the small and large SCP-079.
            Ai079InLevels = Config.Bind("SCP-079", "SpawnsInLevels", true,
                "Both SCP-079s (the small one, and the large one on its old computer) appear in levels as loot. Takes effect after a restart.");
            Ai079ValueMin = Config.Bind("SCP-079", "ValueMin", 3000, "Lowest value of the small one, in dollars (the large one is worth double). Takes effect after a restart.");
            Ai079ValueMax = Config.Bind("SCP-079", "ValueMax", 6000, "Highest value of the small one, in dollars (the large one is worth double). Takes effect after a restart.");
            // Both intervals are described as rough, and neither is range-limited.
            Ai079HelpSeconds = Config.Bind("SCP-079", "HelpSeconds", 14f, "Roughly how often it gives directions or warnings while carried.");
            Ai079IdleSeconds = Config.Bind("SCP-079", "CallOutSeconds", 45f, "Roughly how often it calls out to nearby players when nobody is carrying it.");
            // By its description, the default 5 hits drop to 4, then 3, then stay at 2 for every
            // later snap in the same level.
            Ai079SummonHits = Config.Bind("SCP-079", "HitsToSnap", 5, "Hits that fill its anger meter; when full it lets a monster out nearby, and the meter empties. Each later snap in a level needs one hit fewer (at least 2).");
            // Ranged 0.05–1. By the description, the default 0.3 becomes 0.2 on the next snap,
            // then about 0.133.
            Ai079SummonLoss = Config.Bind("SCP-079", "ValueLossToSnap", 0.3f, new ConfigDescription(
                "Share of its value lost (since the meter last emptied) that also fills the meter. A third less for each later snap in a level.", new AcceptableValueRange<float>(0.05f, 1f)));
            // Together with the tier cap below, this limits what a single level's SCP-079 can
            // release.
            Ai079SummonMax = Config.Bind("SCP-079", "SummonsPerLevel", 3, "Most monsters it can let out in one level.");
            // Limited to 1–3, the same tier scale as SCP-019's MaxMonsterTier.
            Ai079SummonMaxTier = Config.Bind("SCP-079", "SummonMaxTier", 2, new ConfigDescription(
                "Toughest monster tier it can let out (1 = weakest only, 3 = any).",
                new AcceptableValueRange<int>(1, 3)));

            // The bat's head speed in m/s needed for an exploding hit.
            BatSpeed = Config.Bind("SCP-2398", "ExplodeSwingSpeed", 6f, "How fast (m/s) the bat's head must be moving for a hit to make its target explode.");
            BatEnemyDamage = Config.Bind("SCP-2398", "MonsterDamage", 300, "Damage to a monster that explodes.");
            BatPriceMin = Config.Bind("SCP-2398", "PriceMin", 9000, "Lowest shop price, in dollars. Takes effect after a restart.");
            BatPriceMax = Config.Bind("SCP-2398", "PriceMax", 14000, "Highest shop price, in dollars. Takes effect after a restart.");

            // The SCP-458 section starts here.
            PizzaInLevels = Config.Bind("SCP-458", "SpawnsInLevels", true, "The pizza box appears in levels as loot. Takes effect after a restart.");
            PizzaValueMin = Config.Bind("SCP-458", "ValueMin", 1000, "Lowest value of the box as loot, in dollars. Takes effect after a restart.");
            PizzaValueMax = Config.Bind("SCP-458", "ValueMax", 2500, "Highest value of the box as loot, in dollars. Takes effect after a restart.");
            PizzaHeal = Config.Bind("SCP-458", "SliceHeal", 15, "Health from eating a slice.");
            // The box cooldown between slices, separate from the heal amount.
            PizzaCooldown = Config.Bind("SCP-458", "SecondsBetweenSlices", 45f, "How long the box needs between slices.");

            // The SCP-1056 section starts here. The range is in metres and is not clamped.
            ResizerRange = Config.Bind("SCP-1056", "Range", 1.5f, "How close (m) loot must be to be resized.");
            ResizerDecaySeconds = Config.Bind("SCP-1056", "DecaySeconds", 60f, "How long after resizing a thing decays.");
            // Limited to 0–1. At 0.3, something worth 1000 drops to 700 when it decays.
            ResizerDecayLoss = Config.Bind("SCP-1056", "DecayValueLoss", 0.3f, new ConfigDescription(
                "Share of its value a resized thing loses when it decays.", new AcceptableValueRange<float>(0f, 1f)));
            ResizerPriceMin = Config.Bind("SCP-1056", "PriceMin", 7000, "Lowest shop price, in dollars. Takes effect after a restart.");
            ResizerPriceMax = Config.Bind("SCP-1056", "PriceMax", 11000, "Highest shop price, in dollars. Takes effect after a restart.");

            // The wear time and cooldown are separate timers. With the defaults there are at least
            // 50 seconds between two puttings-on.
            GlassesSeconds = Config.Bind("SCP-178", "WearSeconds", 20f, "How long they stay on once put on.");
            GlassesCooldown = Config.Bind("SCP-178", "Cooldown", 30f, "Seconds after they come off before they'll go on again.");
            GlassesPriceMin = Config.Bind("SCP-178", "PriceMin", 5000, "Lowest shop price, in dollars. Takes effect after a restart.");
            GlassesPriceMax = Config.Bind("SCP-178", "PriceMax", 8000, "Highest shop price, in dollars. Takes effect after a restart.");

            // The "SCP-1499" section, which the MaskSeconds/MaskPrice fields map to.
            MaskSeconds = Config.Bind("SCP-1499", "Seconds", 12f, "How long you're away.");
            MaskPriceMin = Config.Bind("SCP-1499", "PriceMin", 10000, "Lowest shop price, in dollars. Takes effect after a restart.");
            MaskPriceMax = Config.Bind("SCP-1499", "PriceMax", 15000, "Highest shop price, in dollars. Takes effect after a restart.");

            // The SCP-2295 section starts here.
            BearInLevels = Config.Bind("SCP-2295", "SpawnsInLevels", true, "The bear appears in levels as loot. Takes effect after a restart.");
            BearValueMin = Config.Bind("SCP-2295", "ValueMin", 1500, "Lowest value as loot, in dollars. Takes effect after a restart.");
            BearValueMax = Config.Bind("SCP-2295", "ValueMax", 3000, "Highest value as loot, in dollars. Takes effect after a restart.");

            // Limited to 1–10, read when the book is built.
            BookReads = Config.Bind("SCP-1025", "Reads", 3, new ConfigDescription(
                "Reads before the book falls apart. Takes effect after a restart.", new AcceptableValueRange<int>(1, 10)));
            // The description gives this as the delay between reading and catching the effect. The
            // burn damage is bound next.
            BookOnsetSeconds = Config.Bind("SCP-1025", "OnsetSeconds", 3f, "Delay between reading and catching it.");
            BookBurnDamage = Config.Bind("SCP-1025", "CombustionDamage", 40, "Damage from Spontaneous Combustion.");
            BookPriceMin = Config.Bind("SCP-1025", "PriceMin", 3000, "Lowest shop price, in dollars. Takes effect after a restart.");
            BookPriceMax = Config.Bind("SCP-1025", "PriceMax", 5000, "Highest shop price, in dollars. Takes effect after a restart.");

            // A distance in metres from the bristles. There is no toggle because the description
            // says they are always on.
            BrushRange = Config.Bind("SCP-063", "TouchRange", 0.12f, "How close (m) to the bristles a thing must be to be erased. The bristles are always on.");
            BrushInLevels = Config.Bind("SCP-063", "SpawnsInLevels", true, "SCP-063 appears in levels as loot. Takes effect after a restart.");
            BrushValueMin = Config.Bind("SCP-063", "ValueMin", 1500, "Lowest value, in dollars. Takes effect after a restart.");
            BrushValueMax = Config.Bind("SCP-063", "ValueMax", 3000, "Highest value, in dollars. Takes effect after a restart.");

            // The Testing section flags. Each defaults to false, so normal play is unchanged
            // unless a host turns one on.
            StartWithItems = Config.Bind("Testing", "StartWithItems", false,
                "Host only. Every run starts with one of each SCP item in the truck.");
            SpawnBowlAtStart = Config.Bind("Testing", "SpawnBowlAtStart", false,
                "Host only. A full SCP-330 bowl appears in front of you at the start of every level.");
            // The description also forces the 914, 294 and 1162 machines into every level,
            // bypassing their ChancePerLevel.
            SpawnLootAtStart = Config.Bind("Testing", "SpawnLootAtStart", false,
                "Host only. One of each newer SCP loot appears around you at the start of every level, and the big machines (914, 294, 1162) are always placed somewhere in the level.");

            // Bound here, just before PodSpawner is added, so the pod entries already exist when
            // that component is attached.
            PodChance = Config.Bind("SCP-131", "ChancePerLevel", 0.4f, new ConfigDescription(
                "Chance a level has a pair of SCP-131.", new AcceptableValueRange<float>(0f, 1f)));
            PodFollowRange = Config.Bind("SCP-131", "FollowRange", 15f, "They follow the nearest player they can see within this range (m).");
            PodWarnRange = Config.Bind("SCP-131", "WarnRange", 10f, "How close (m) a monster in sight has to be before they squeak.");
            // Limited to 0.2–8 m/s.
            PodSpeed = Config.Bind("SCP-131", "Speed", 2.2f, new ConfigDescription(
                "How fast (m/s) they move.", new AcceptableValueRange<float>(0.2f, 8f)));
            // Limited to 0.1–2 m. Near a player the description says eye level is used instead.
            PodHover = Config.Bind("SCP-131", "HoverHeight", 1.45f, new ConfigDescription(
                "How high (m) they float with no player nearby. Near a player they float at that player's eye level.",
                new AcceptableValueRange<float>(0.1f, 2f)));
            PodValueMin = Config.Bind("SCP-131", "ValueMin", 400, "Lowest value of each pod as loot, in dollars. Takes effect after a restart.");
            PodValueMax = Config.Bind("SCP-131", "ValueMax", 900, "Highest value of each pod as loot, in dollars. Takes effect after a restart.");
            // Declared with the pod fields but stored in the "Testing" section.
            PodAlwaysSpawn = Config.Bind("Testing", "AlwaysSpawn131", false, "Host only. Every level gets a pair of SCP-131.");
            // All three components live on the plugin's own GameObject. Unity runs each one's
            // Awake during AddComponent, before Harmony patching and item building below.
            gameObject.AddComponent<PodSpawner>();
            gameObject.AddComponent<BowlTestSpawner>();
            gameObject.AddComponent<LevelExtras>();

            // The static is assigned before the component is added, so it is already set when any
            // ConfigSync callback runs, including an Awake triggered inside AddComponent.
            ConfigSync.File = Config;
            gameObject.AddComponent<ConfigSync>();

            // Harmony is keyed by the plugin GUID. These patch calls sit outside any try, so an
            // exception here ends Awake before any item builder runs.
            var harmony = new Harmony(Guid);
            // PatchAll with a type applies only the patch methods declared on that one class.
            harmony.PatchAll(typeof(Patches));
            // Receives the same Harmony instance, so its patches share the plugin's id.
            EnemyScope.PatchEnemyUpdates(harmony);
            // The nested patch classes of other item types are applied one by one. Each must be
            // listed here to take effect.
            harmony.PatchAll(typeof(Scp1853.GunPatch));
            harmony.PatchAll(typeof(DisruptorSounds.ChargePatch));
            harmony.PatchAll(typeof(Jailbird.SwingPatch));
            harmony.PatchAll(typeof(Scp294.ChatPatch));
            harmony.PatchAll(typeof(Scp714.HurtPatch));

            // Each item builder catches its own failures; one failing shouldn't
            // take the other out of the game with it.
            try { CapBuilder.BuildAndRegister(); }
            catch (Exception e) { Log.LogError("Failed to build SCP-268: " + e); }
            // Same pattern and message format as Try below, written out inline.
            try { BallBuilder.BuildAndRegister(); }
            catch (Exception e) { Log.LogError("Failed to build SCP-018: " + e); }
            try { ColaBuilder.BuildAndRegister(); }
            catch (Exception e) { Log.LogError("Failed to build SCP-207: " + e); }
            try { PillBuilder.BuildAndRegister(); }
            catch (Exception e) { Log.LogError("Failed to build SCP-500: " + e); }
            try { CandyValuables.BuildAndRegister(); }
            catch (Exception e) { Log.LogError("Failed to build SCP-330: " + e); }

            // Each builder is passed as a parameterless Action method group. They run in this
            // order, and a throw is logged under the label while the next one still runs.
            Try("SCP-1576", Phonograph.BuildAndRegister);
            Try("SCP-244", Vase.BuildAndRegister);
            Try("SCP-2176", GhostBulb.BuildAndRegister);
            Try("SCP-1853", Scp1853.BuildAndRegister);
            Try("SCP-427", Locket.BuildAndRegister);
            // SCP-914 is built before the A7 and COM-45 entries, which the descriptions say only
            // come out of it.
            Try("SCP-914", Scp914.BuildAndRegister);
            Try("SCP-1162", Scp1162.BuildAndRegister);
            Try("SCP-2398", KoBat.BuildAndRegister);
            Try("SCP-458", PizzaBox.BuildAndRegister);
            Try("SCP-1056", Resizer.BuildAndRegister);
            Try("SCP-178", Glasses.BuildAndRegister);
            Try("SCP-1499", GasMask.BuildAndRegister);
            Try("SCP-2295", Bear.BuildAndRegister);
            Try("SCP-1025", Book.BuildAndRegister);
            Try("SCP-063", Toothbrush.BuildAndRegister);
            Try("SCP-079", Scp079.BuildAndRegister);
            // The weapon builders come from Weapons and are guarded the same way as the items.
            Try("3-X Particle Disruptor", Weapons.BuildDisruptor);
            Try("Jailbird", Weapons.BuildJailbird);
            Try("Micro H.I.D.", Weapons.BuildMicroHid);
            Try("A7", Weapons.BuildA7);
            Try("COM-45", Weapons.BuildCom45);
            Try("SCP-019", Scp019.BuildAndRegister);
            Try("SCP-504", Scp504.BuildAndRegister);
            Try("SCP-348", Scp348.BuildAndRegister);
            Try("SCP-999", Scp999.BuildAndRegister);
            // The machine comes first, then its cup, as two separately guarded steps.
            Try("SCP-294", Scp294.BuildAndRegister);
            Try("SCP-294 cup", Cup294.BuildAndRegister);
            Try("SCP-714", Scp714.BuildAndRegister);
            Try("SCP-662", Scp662.BuildAndRegister);
            Try("SCP-529", Scp529.BuildAndRegister);
            Try("SCP-066", Scp066.BuildAndRegister);
            Try("SCP-513", Scp513.BuildAndRegister);
            Try("SCP-035", Scp035.BuildAndRegister);
            Try("SCP-012", Scp012.BuildAndRegister);
            Try("SCP-148", Scp148.BuildAndRegister);
            // The builder runs last, while the PodSpawner that places pairs per level was already
            // added earlier in Awake.
            Try("SCP-131", Scp131.BuildAndRegister);
        }

        /// <summary>
        /// Calls build and catches every Exception, logging the label with the exception text
        /// (message and stack). It does not rethrow, so Awake continues. It relies on Log already
        /// being assigned.
        /// </summary>
        private static void Try(string label, Action build)
        {
            try { build(); }
            catch (Exception e) { Log.LogError("Failed to build " + label + ": " + e); }
        }

        /// <summary>
        /// An instance method because it uses the plugin's Config. Despite the name, it binds most
        /// of the newer item sections as well as the weapons.
        /// </summary>
        private void BindWeapons()
        {
            // A factor on the vanilla handgun's shop price. At 1.8, a handgun costing 10000 would
            // make this 18000.
            DisruptorPriceMult = Config.Bind("3-X Particle Disruptor", "PriceMultiplier", 1.8f,
                "Shop price as a multiple of the vanilla handgun's. Takes effect after a restart.");
            // Ranged 0–2.2. At 0 it fires at once, per the description.
            DisruptorChargeSeconds = Config.Bind("3-X Particle Disruptor", "ChargeSeconds", 2.2f,
                new ConfigDescription(
                    "How long it charges after the trigger is pulled before it fires (SL's is about 2.2). 0 fires at once.",
                    new AcceptableValueRange<float>(0f, 2.2f)));
            // Monster and player damage are separate ints with no range.
            DisruptorEnemyDamage = Config.Bind("3-X Particle Disruptor", "MonsterDamage", 160,
                "Damage per shot to a monster.");
            DisruptorPlayerDamage = Config.Bind("3-X Particle Disruptor", "PlayerDamage", 80,
                "Damage per shot to a player.");

            // Priced against the vanilla stun baton.
            JailbirdPriceMult = Config.Bind("Jailbird", "PriceMultiplier", 2.2f,
                "Shop price as a multiple of the vanilla stun baton's. Takes effect after a restart.");
            // The charge time, lunge strength and charged-hit stun are each separate entries.
            JailbirdChargeTime = Config.Bind("Jailbird", "ChargeSeconds", 1f,
                "How long a charge takes after pressing use.");
            JailbirdLunge = Config.Bind("Jailbird", "LungeStrength", 18f,
                "How hard a charge throws you forward.");
            JailbirdEnemyDamage = Config.Bind("Jailbird", "ChargedMonsterDamage", 250,
                "Damage of a charged hit to a monster.");
            // Read when the weapon is built, per its description. At 6, a swing does six times the
            // stun baton's monster damage.
            JailbirdSwingMult = Config.Bind("Jailbird", "SwingMonsterDamageMultiplier", 6f,
                "An ordinary swing's damage to monsters, as a multiple of the stun baton's. Takes effect after a restart.");
            JailbirdPlayerDamage = Config.Bind("Jailbird", "ChargedPlayerDamage", 60,
                "Damage of a charged hit to a player.");
            JailbirdSwingPlayerDamage = Config.Bind("Jailbird", "SwingPlayerDamage", 20,
                "An ordinary swing's damage to a player. Takes effect after a restart.");
            // Applies only to charged hits on monsters.
            JailbirdStun = Config.Bind("Jailbird", "ChargedStunSeconds", 5f,
                "How long a charged hit stuns a monster.");

            // Priced against the vanilla photon blaster.
            HidPriceMult = Config.Bind("Micro H.I.D.", "PriceMultiplier", 1.6f,
                "Shop price as a multiple of the vanilla photon blaster's. Takes effect after a restart.");
            // The wind-up and beam time are both fixed at build time, per their descriptions.
            HidWindUp = Config.Bind("Micro H.I.D.", "WindUpSeconds", 2.5f,
                "How long it spins up before firing. Takes effect after a restart.");
            HidBeamSeconds = Config.Bind("Micro H.I.D.", "BeamSeconds", 6f,
                "How long one shot's beam lasts. Takes effect after a restart.");
            // At 2.5, the beam does two and a half times the photon blaster's damage.
            HidDamageMult = Config.Bind("Micro H.I.D.", "DamageMultiplier", 2.5f,
                "Beam damage as a multiple of the photon blaster's. Takes effect after a restart.");

            // A factor on the handgun's bullet damage to monsters.
            A7DamageMult = Config.Bind("A7", "DamageMultiplier", 1.5f,
                "Bullet damage to monsters as a multiple of the handgun's. Only from SCP-914 (put a handgun in on Fine). Takes effect after a restart.");
            // Lower is faster. At 0.45, a handgun delay of 1 s would become 0.45 s between shots.
            A7CooldownMult = Config.Bind("A7", "FireDelayMultiplier", 0.45f,
                "Time between shots as a multiple of the handgun's (lower = faster). Takes effect after a restart.");
            Com45DamageMult = Config.Bind("COM-45", "DamageMultiplier", 1.3f,
                "Pellet damage to monsters as a multiple of the shotgun's. Only from SCP-914 (put a shotgun in on Fine). Takes effect after a restart.");

            // Player damage has its own multiplier, and 1 keeps the vanilla figure.
            A7PlayerDamageMult = Config.Bind("A7", "PlayerDamageMultiplier", 1f,
                "Bullet damage to players as a multiple of the handgun's. Takes effect after a restart.");
            Com45PlayerDamageMult = Config.Bind("COM-45", "PlayerDamageMultiplier", 1f,
                "Pellet damage to players as a multiple of the shotgun's. Takes effect after a restart.");

            // SCP-019 is bound here in BindWeapons.
            PotInLevels = Config.Bind("SCP-019", "SpawnsInLevels", true, "SCP-019 appears in levels as loot. Takes effect after a restart.");
            PotValueMin = Config.Bind("SCP-019", "ValueMin", 8000, "Lowest value, in dollars. Takes effect after a restart.");
            PotValueMax = Config.Bind("SCP-019", "ValueMax", 14000, "Highest value, in dollars. Takes effect after a restart.");
            // The tip angle and the spill cooldown together gate each spill.
            PotTiltAngle = Config.Bind("SCP-019", "TipAngle", 60f, "How far over (degrees) it has to tip before something spills out.");
            PotCooldown = Config.Bind("SCP-019", "SpillCooldown", 40f, "Seconds after a spill before it can spill again.");
            // The description says breaking the pot lets out one more on top of this count.
            PotMaxSpills = Config.Bind("SCP-019", "MaxSpills", 3, "Most monsters one pot lets out (breaking it lets out a last one).");
            // Limited to 1–3, with higher tiers described as rarer.
            PotMaxTier = Config.Bind("SCP-019", "MaxMonsterTier", 2, new ConfigDescription(
                "Strongest tier of monster that can crawl out (higher tiers are rarer).", new AcceptableValueRange<int>(1, 3)));
            // The SCP-504 entries are split by the SCP-348 block. The section string, not the
            // position, decides where each one lands in the file.
            TomatoInLevels = Config.Bind("SCP-504", "SpawnsInLevels", true, "SCP-504 appears in levels as loot. Takes effect after a restart.");
            TomatoValueMin = Config.Bind("SCP-504", "ValueMin", 2500, "Lowest value, in dollars. Takes effect after a restart.");
            TomatoValueMax = Config.Bind("SCP-504", "ValueMax", 5000, "Highest value, in dollars. Takes effect after a restart.");
            TomatoDamage = Config.Bind("SCP-504", "Damage", 4, "Damage when a tomato hits.");
            // Measured in metres, paired with the loudness threshold below.
            TomatoRange = Config.Bind("SCP-504", "Range", 9f, "How close you have to be talking for it to throw.");
            // A threshold on the game's voice loudness. The default 0.02 sits above the 0.015
            // quiet-talk figure in the description.
            TomatoLoudness = Config.Bind("SCP-504", "Loudness", 0.02f,
                "How loud you have to talk (REPO's voice loudness; 0.015 is quiet talking).");
            // A per-player cooldown. Other players can still be targeted during it.
            TomatoPlayerCooldown = Config.Bind("SCP-504", "PlayerCooldown", 20f,
                "Seconds it leaves a player alone after throwing at them (others can still be hit).");
            // The SCP-348 section starts here.
            SoupInLevels = Config.Bind("SCP-348", "SpawnsInLevels", true, "SCP-348 appears in levels as loot. Takes effect after a restart.");
            SoupValueMin = Config.Bind("SCP-348", "ValueMin", 1500, "Lowest value, in dollars. Takes effect after a restart.");
            SoupValueMax = Config.Bind("SCP-348", "ValueMax", 3000, "Highest value, in dollars. Takes effect after a restart.");
            SoupHeal = Config.Bind("SCP-348", "Heal", 30, "Health one bowl of soup heals.");
            SoupRange = Config.Bind("SCP-348", "Range", 3f, "How close a hurt player has to be for it to fill.");
            // The fill time must elapse with a hurt player holding it or within Range before the
            // soup is full.
            SoupFillSeconds = Config.Bind("SCP-348", "FillSeconds", 5f, "How long a hurt player has to hold it or stay near before it is full.");
            SoupCooldown = Config.Bind("SCP-348", "Cooldown", 60f, "Seconds after drinking before it can fill again.");
            // Part of the SCP-504 section again. Each thrown tomato costs this share of value.
            TomatoValueLoss = Config.Bind("SCP-504", "ValueLossPerThrow", 0.04f,
                "Share of its value lost with each tomato thrown (it throws one per tomato in the crate).");
            // Limited to 0.1–2. At 0.7 it weighs 70% of a normal medium valuable.
            TomatoWeight = Config.Bind("SCP-504", "Weight", 0.7f, new ConfigDescription(
                "Its weight as a share of a normal medium valuable's (0.7 = 30% lighter).",
                new AcceptableValueRange<float>(0.1f, 2f)));

            // The SCP-999 section starts here.
            JellyInLevels = Config.Bind("SCP-999", "SpawnsInLevels", true,
                "SCP-999 appears in levels as loot. Takes effect after a restart.");
            JellyValueMin = Config.Bind("SCP-999", "ValueMin", 2000, "Lowest value, in dollars. Takes effect after a restart.");
            JellyValueMax = Config.Bind("SCP-999", "ValueMax", 4000, "Highest value, in dollars. Takes effect after a restart.");
            // The holder gets 2 a second and other players within Range get 1, with the defaults.
            JellyHealHeld = Config.Bind("SCP-999", "HealPerSecondHeld", 2, "Health healed each second for whoever holds it.");
            JellyHealNear = Config.Bind("SCP-999", "HealPerSecondNear", 1, "Health healed each second for other players close to it.");
            JellyRange = Config.Bind("SCP-999", "Range", 3f, "How close (m) other players have to be to be healed.");
            JellyGiggleSeconds = Config.Bind("SCP-999", "GiggleSeconds", 9f, new ConfigDescription(
                "Roughly how often the holder giggles out loud.", new AcceptableValueRange<float>(2f, 120f)));
            JellyGiggleHeard = Config.Bind("SCP-999", "GiggleHeardRange", 12f, "How far (m) monsters hear the giggling.");
            // Not clamped. At 0, per the description, it never hops.
            JellyHopRange = Config.Bind("SCP-999", "HopRange", 8f,
                "Left alone, it hops toward hurt players within this range (m). 0 = never.");

            // The SCP-294 section starts here. This is a 0–1 chance per level, outside the loot
            // table.
            Machine294Chance = Config.Bind("SCP-294", "ChancePerLevel", 0.25f, new ConfigDescription(
                "Chance a level has SCP-294 (an extra, not from the loot table).", new AcceptableValueRange<float>(0f, 1f)));
            CoffeeValueMin = Config.Bind("SCP-294", "ValueMin", 4000, "Lowest value of the machine, in dollars. Takes effect after a restart.");
            CoffeeValueMax = Config.Bind("SCP-294", "ValueMax", 7000, "Highest value of the machine, in dollars. Takes effect after a restart.");
            // Limited to 0.5–20 m from the machine when the order is typed in chat.
            CoffeeOrderRange = Config.Bind("SCP-294", "OrderRange", 3f, new ConfigDescription(
                "How close (m) you have to be when you say your order in chat.", new AcceptableValueRange<float>(0.5f, 20f)));
            // The damage from drinking liquid nitrogen; acid's damage is bound next.
            CoffeeNitrogenDamage = Config.Bind("SCP-294", "LiquidNitrogenDamage", 15, "Damage from drinking liquid nitrogen.");
            CoffeeAcidDamage = Config.Bind("SCP-294", "AcidDamage", 30, "Damage from drinking acid.");
            CupPriceMin = Config.Bind("SCP-294", "CupPriceMin", 1000, "Lowest shop price of the cup, in dollars. Takes effect after a restart.");
            CupPriceMax = Config.Bind("SCP-294", "CupPriceMax", 2000, "Highest shop price of the cup, in dollars. Takes effect after a restart.");

            // The SCP-714 section starts here.
            RingInLevels = Config.Bind("SCP-714", "SpawnsInLevels", true, "The ring appears in levels as loot. Takes effect after a restart.");
            RingValueMin = Config.Bind("SCP-714", "ValueMin", 2000, "Lowest value as loot, in dollars. Takes effect after a restart.");
            RingValueMax = Config.Bind("SCP-714", "ValueMax", 4000, "Highest value as loot, in dollars. Takes effect after a restart.");
            // Capped at 0.95, so some damage always gets through. At 0.5, a 40-damage hit becomes
            // 20.
            RingDamageReduction = Config.Bind("SCP-714", "DamageReduction", 0.5f, new ConfigDescription(
                "Share of damage the wearer is spared.", new AcceptableValueRange<float>(0f, 0.95f)));
            // Wearing time before sleep. The slowdown below is described as reaching its maximum
            // just before sleep.
            RingDrowsySeconds = Config.Bind("SCP-714", "SecondsUntilAsleep", 120f, "How long you can wear it before you fall asleep.");
            RingSleepSeconds = Config.Bind("SCP-714", "SleepSeconds", 20f, new ConfigDescription(
                "How long you sleep.", new AcceptableValueRange<float>(1f, 120f)));
            // Limited to 0–0.9. The default 0.5 means half speed at the worst point.
            RingSlowAtMost = Config.Bind("SCP-714", "SlowAtMost", 0.5f, new ConfigDescription(
                "How much slower you are just before falling asleep (0.5 = half speed).", new AcceptableValueRange<float>(0f, 0.9f)));

            // These Bell* entries are "SCP-662", not SCP-513.
            BellPriceMin = Config.Bind("SCP-662", "PriceMin", 6000, "Lowest shop price, in dollars. Takes effect after a restart.");
            BellPriceMax = Config.Bind("SCP-662", "PriceMax", 9000, "Highest shop price, in dollars. Takes effect after a restart.");
            // Limited to 1–10 rings per full charge.
            BellRings = Config.Bind("SCP-662", "RingsPerCharge", 6, new ConfigDescription(
                "Rings per full charge (battery bars). Takes effect after a restart.", new AcceptableValueRange<int>(1, 10)));
            BellRange = Config.Bind("SCP-662", "Range", 30f, "How far (m) from the ringer Mr. Deeds looks for small or medium loot.");
            BellSpeed = Config.Bind("SCP-662", "CarrySpeed", 2.4f, "How fast (m/s) Mr. Deeds walks with it.");

            // The SCP-529 section starts here.
            CatInLevels = Config.Bind("SCP-529", "SpawnsInLevels", true, "Josie appears in levels as loot. Takes effect after a restart.");
            CatValueMin = Config.Bind("SCP-529", "ValueMin", 2000, "Lowest value, in dollars. Takes effect after a restart.");
            CatValueMax = Config.Bind("SCP-529", "ValueMax", 4500, "Highest value, in dollars. Takes effect after a restart.");
            CatSpeed = Config.Bind("SCP-529", "WalkSpeed", 1.3f, new ConfigDescription(
                "How fast (m/s) she trots.", new AcceptableValueRange<float>(0.2f, 6f)));
            // Not clamped. At 0, per the description, she only wanders.
            CatFollowRange = Config.Bind("SCP-529", "FollowRange", 10f,
                "She follows players within this range (m) when put down. 0 = she only wanders.");

            // The SCP-066 section starts here.
            YarnInLevels = Config.Bind("SCP-066", "SpawnsInLevels", true, "SCP-066 appears in levels as loot. Takes effect after a restart.");
            YarnValueMin = Config.Bind("SCP-066", "ValueMin", 2000, "Lowest value, in dollars. Takes effect after a restart.");
            YarnValueMax = Config.Bind("SCP-066", "ValueMax", 4500, "Highest value, in dollars. Takes effect after a restart.");
            YarnSpeed = Config.Bind("SCP-066", "RollSpeed", 0.9f, new ConfigDescription(
                "How fast (m/s) it rolls.", new AcceptableValueRange<float>(0.2f, 6f)));
            YarnFollowRange = Config.Bind("SCP-066", "FollowRange", 10f,
                "It rolls after players within this range (m) when put down. 0 = it only wanders.");
            // Both the ask distance and who may answer depend on this range.
            YarnAskRange = Config.Bind("SCP-066", "AskRange", 6f,
                "It only asks when someone is this close (m), and only they can answer.");
            YarnAskEvery = Config.Bind("SCP-066", "AskEvery", 40f, "Seconds between questions, on average.");
            YarnAnswerSeconds = Config.Bind("SCP-066", "AnswerSeconds", 4f,
                "How long it waits for someone to say something.");
            // The default 0.015 is lower than SCP-504's 0.02, so quieter speech counts here.
            YarnLoudness = Config.Bind("SCP-066", "Loudness", 0.015f,
                "How loud an answer has to be (REPO's voice loudness; 0.015 is quiet talking).");
            // Monsters within this many metres are drawn by the playing.
            YarnNoiseRange = Config.Bind("SCP-066", "NoiseRange", 35f,
                "Monsters within this range (m) come to see when it plays.");
            YarnVolume = Config.Bind("SCP-066", "Volume", 0.6f, new ConfigDescription(
                "Loudness of the Beethoven.", new AcceptableValueRange<float>(0f, 1f)));

            // These Bell* entries are "SCP-513".
            BellInLevels = Config.Bind("SCP-513", "SpawnsInLevels", true, "SCP-513 appears in levels as loot. Takes effect after a restart.");
            BellValueMin = Config.Bind("SCP-513", "ValueMin", 1500, "Lowest value, in dollars. Takes effect after a restart.");
            BellValueMax = Config.Bind("SCP-513", "ValueMax", 3500, "Highest value, in dollars. Takes effect after a restart.");
            BellEvery = Config.Bind("SCP-513", "SightingEvery", 35f, "Seconds between sightings, on average, once you've rung it.");
            // With the default 4, it vanishes at 4 m, or on sight within 8 m.
            BellVanishDistance = Config.Bind("SCP-513", "VanishDistance", 4f,
                "It's gone when you get this close (m), and as soon as you see it within twice this. Farther off, it goes when you stare at it for a few seconds.");

            // The SCP-035 section starts here.
            MaskInLevels = Config.Bind("SCP-035", "SpawnsInLevels", true, "SCP-035 appears in levels as loot. Takes effect after a restart.");
            MaskValueMin = Config.Bind("SCP-035", "ValueMin", 2000, "Lowest value, in dollars. Takes effect after a restart.");
            MaskValueMax = Config.Bind("SCP-035", "ValueMax", 4000, "Highest value, in dollars. Takes effect after a restart.");
            // The choose time falls between this and MaskChooseMax (60–150 s by default). Nothing
            // here keeps min at or below max.
            MaskChooseMin = Config.Bind("SCP-035", "ChooseAfterMin", 60f,
                "Seconds after someone first sees it before it goes on one of their faces: at least this...");
            MaskChooseMax = Config.Bind("SCP-035", "ChooseAfterMax", 150f, "...and at most this.");
            MaskSightRange = Config.Bind("SCP-035", "SightRange", 10f, "How close (m) you have to be for seeing it to count.");
            // At 0, per the description, holding it never puts it on.
            MaskHoldSeconds = Config.Bind("SCP-035", "HoldSeconds", 20f, "Hold it this long without letting go and it goes on your face. 0 = never.");
            MaskVoiceEvery = Config.Bind("SCP-035", "VoiceEvery", 40f,
                "Seconds between the wearer's chat lines while it's worn, on average (they come 1.5 times this apart).");
            // Limited to 0.3–1.5 of the wearer's head height.
            MaskFit = Config.Bind("SCP-035", "Fit", 1.05f, new ConfigDescription(
                "How big the worn mask is, as a share of the wearer's head height.", new AcceptableValueRange<float>(0.3f, 1.5f)));
            // One health every 6 s, which is 10 a minute at the default.
            MaskDrainSeconds = Config.Bind("SCP-035", "DrainSeconds", 6f, "While it's worn, it takes 1 health every this many seconds. Host only.");
            // Only blocks it going on by itself. Putting it on yourself still works.
            MaskMinHealth = Config.Bind("SCP-035", "MinHealth", 5,
                "It won't go on its own onto anyone with less health than this (putting it on yourself still works).");

            // The SCP-012 section starts here.
            ScoreInLevels = Config.Bind("SCP-012", "SpawnsInLevels", true, "SCP-012 appears in levels as loot. Takes effect after a restart.");
            ScoreValueMin = Config.Bind("SCP-012", "ValueMin", 1500, "Lowest value, in dollars. Takes effect after a restart.");
            ScoreValueMax = Config.Bind("SCP-012", "ValueMax", 3000, "Highest value, in dollars. Takes effect after a restart.");
            ScoreDrainSeconds = Config.Bind("SCP-012", "DrainSeconds", 5f, "While you hold it, it takes 1 health every this many seconds. Host only.");
            // With the description's 3 stages at 4 each, 12 health is taken across all stages.
            ScoreDropsPerStage = Config.Bind("SCP-012", "DropsPerStage", 4,
                "Health it takes before the score on it gets further written (3 stages).");

            // The SCP-148 section starts here.
            AlloyInLevels = Config.Bind("SCP-148", "SpawnsInLevels", true, "SCP-148 appears in levels as loot. Takes effect after a restart.");
            AlloyValueMin = Config.Bind("SCP-148", "ValueMin", 1000, "Lowest value, in dollars. Takes effect after a restart.");
            AlloyValueMax = Config.Bind("SCP-148", "ValueMax", 2500, "Highest value, in dollars. Takes effect after a restart.");
            // Ties SCP-148 to SCP-079. Within this many metres, SCP-079 is silenced.
            AlloyRange = Config.Bind("SCP-148", "SilenceRange", 3f,
                "SCP-079 can't talk with a lump of SCP-148 this close (m) to it. Host only.");
        }
    }
}
