/*
 * Builds a large refining machine as registered loot and runs it. At load, BuildAndRegister reads
 * an optional layout file, squeezes the model, moves the button onto the body and adds box
 * colliders for two booths. Each instance then builds doors and a dial in Awake and animates them
 * in LateUpdate. Using it steps the setting, which DialRPC shares with every client. The host
 * polls the intake booth, and once loot has sat there for two seconds, Refine runs a three-second
 * cycle that destroys, revalues or swaps each object and moves it to the output booth.
 */
using Photon.Pun;
using REPOLib.Modules;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems {
    // SCP-914: valuables and items left in the intake booth are refined according to the
    // knob's setting and come out of the output booth. Host-side work is shared by RPC.
    internal class Scp914 : HeldLoot {
        /// <summary>
        /// Set once by BuildAndRegister from the result of Build.RegisterLoot.
        /// </summary>
        internal static PrefabRef Prefab;
        /// <summary>
        /// Index into Settings, from 0 to 4, matching the cases in Refine; it starts at 2, which is
        /// "1:1".
        /// </summary>
        private int setting = 2;
        /// <summary>
        /// Equal to 1, so multiplying sizes and offsets by it leaves them unchanged.
        /// </summary>
        private const float C = 1f;
        private const float W = 0.72f; // width factor (0.8 x 0.9)

        private const float H = 1.3f; // height factor
        private const float ButtonScale = 2f;
        /// <summary>
        /// BuildAndRegister pins the model's local Z to this value while keeping its X and Y.
        /// </summary>
        private const float ModelZ = 0.01427f;
        private static Texture2D dialTex;
        private static AudioClip clockwork;
        private static AudioClip ding;
        /// <summary>
        /// Seconds of continuous occupancy, counted in quarter-second steps; any empty scan and the
        /// start of a cycle reset it.
        /// </summary>
        private float inside;
        /// <summary>
        /// Countdown to the next booth scan.
        /// </summary>
        private float scan;
        private float knobAngle;
        /// <summary>
        /// Set to 0.5 by WorkingRPC and drained at one unit per second, so the button stays pushed
        /// in for half a second.
        /// </summary>
        private float pressed;
        /// <summary>
        /// True while Refine runs; Update does not scan then, so only one cycle runs at a time.
        /// </summary>
        private bool busy;
        private Transform knob;
        private Transform button;
        /// <summary>
        /// WorkingRPC sets this 3.1 seconds ahead, just past Refine's 3-second wait, so the doors
        /// stay shut through the cycle.
        /// </summary>
        private float shutUntil;
        private readonly Transform[] doors = new Transform[2];
        /// <summary>
        /// Runs from 0 (shut) to 1 (open) and is eased with SmoothStep before it turns the hinges.
        /// </summary>
        private float doorOpen = 1f;
        private const float DoorOpenAngle = 105f;

        /// <summary>
        /// "scp914_12" is also the part whose material the doors and dial copy.
        /// </summary>
        internal static readonly string[] Parts = { "scp914_12", "scp914_10", "scp914_11", "scp914_14", "scp914_15", "scp914_2", "scp914_knob", "scp914_button" };
        /// <summary>
        /// The order of these names must match the switch in Refine: index 0 destroys and index 4
        /// carries the explosion risk.
        /// </summary>
        private static readonly string[] Settings = { "Rough", "Coarse", "1:1", "Fine", "Very Fine" };
        /// <summary>
        /// These start in unscaled model units; ReadLayout replaces their Y and scales them in
        /// place, so they hold final positions only after it has run.
        /// </summary>
        private static Vector3 Intake = new Vector3(0.846f, 0.280f, -0.020f);
        private static Vector3 Output = new Vector3(-0.849f, 0.250f, -0.020f);
        private static Vector3 KnobAt = new Vector3(-0.010f, 0.398f, 0.436f);
        private static Vector3 ButtonAt = new Vector3(-0.010f, 0.326f, 0.440f);
        /// <summary>
        /// Stretch applied by S before the squeeze; the layout line "stretch" can replace it.
        /// </summary>
        private static Vector3 K = new Vector3(1.260f, 1.945f, 1.158f);

        /// <summary>
        /// With the constants above this is (0.72, 1.3, 1).
        /// </summary>
        private static Vector3 Squeeze { get { return new Vector3(W, H, C); } }
        /// <summary>
        /// Stretch first, then squeeze: (1, 1, 1) becomes (1.26, 1.945, 1.158) and then (0.9072,
        /// 2.5285, 1.158).
        /// </summary>
        private static Vector3 S(Vector3 v) { return Vector3.Scale(Vector3.Scale(v, K), Squeeze); }
        /// <summary>
        /// Half-extents of the booth search box: (0.30, 0.24, 0.16) becomes about (0.272, 0.607,
        /// 0.185).
        /// </summary>
        private static Vector3 BoothHalf { get { return S(new Vector3(0.30f, 0.24f, 0.16f)); } }
        /// <summary>
        /// Squeezed but not stretched, which gives (1.152, 1.066, 0.58).
        /// </summary>
        internal static Vector3 PlaceHalf { get { return Vector3.Scale(new Vector3(1.6f, 0.82f, 0.58f), Squeeze); } }

        protected override string Hint { get { return Build.UseTag("SCP-914: " + Settings[setting]); } }

        /// <summary>
        /// ReadLayout must run before any call to S or any use of ButtonAt below, because it
        /// changes K and scales the positions.
        /// </summary>
        internal static void BuildAndRegister() {
            clockwork = SlAssets.LoadSound("scp1576_crank");
            ding = SlAssets.LoadSound("scp1576_off");
            dialTex = SlAssets.LoadTexture("scp914_dial_albedo", false);
            ReadLayout();
            // The value range comes from the plugin's config entries.
            GameObject obj = Build.Loot("Valuable SCP-914", Build.BigLoot, Parts,
                ValuableVolume.Type.Big, Plugin.MachineValueMin.Value, Plugin.MachineValueMax.Value,
                1.1f, 1f);
            Build.Feel(obj, "Heavy++", "Strong+", "Metal Hollow Big");
            Transform model = obj.transform.Find("SL Model");
            if (model) {
                model.localScale = Squeeze;
                Vector3 mp = model.localPosition;
                model.localPosition = new Vector3(mp.x, mp.y, ModelZ);
                // The mesh's knob is replaced by a built one; its button moves onto the body.
                Transform meshKnob = model.Find("scp914_knob");
                // DestroyImmediate removes the mesh knob from the object at once, before the
                // prefab is registered.
                if (meshKnob) { Object.DestroyImmediate(meshKnob.gameObject); }
                Transform btn = model.Find("scp914_button");
                if (btn) {
                    // The button is parented to the root so that LateUpdate can place it directly
                    // at ButtonAt in root space.
                    btn.SetParent(obj.transform, false);
                    btn.localPosition = ButtonAt;
                    btn.localScale = Vector3.one * ButtonScale * C;
                }
            }
            // This box becomes the machine body and also serves as the template for every wall
            // copy below.
            BoxCollider box = Build.LastBox;
            CandyValuables.FitBox(box, new Bounds(S(new Vector3(0f, 0.334f, 0.114f)), S(new Vector3(0.93f, 0.668f, 0.687f))), C);
            // Side +1 builds the intake booth (positive X) and side -1 builds the output booth.
            // Each gets five boxes, which leave the front below the lintel open.
            foreach (float side in new float[] { 1f, -1f }) {
                Wall(box, S(new Vector3(side * 0.850f, 0.383f, -0.22f)), S(new Vector3(0.76f, 0.766f, 0.040f))); // back wall
                Wall(box, S(new Vector3(side * 1.210f, 0.383f, 0.02f)), S(new Vector3(0.04f, 0.766f, 0.460f))); // side wall
                Wall(box, S(new Vector3(side * 0.850f, 0.741f, 0.02f)), S(new Vector3(0.76f, 0.050f, 0.460f))); // ceiling
                Wall(box, S(new Vector3(side * 0.850f, 0.015f, 0.02f)), S(new Vector3(0.76f, 0.030f, 0.460f))); // base
                Wall(box, S(new Vector3(side * 0.850f, 0.650f, 0.190f)), S(new Vector3(0.76f, 0.230f, 0.070f))); // front, over the opening
            }
            obj.AddComponent<Scp914>();
            Prefab = Build.RegisterLoot(obj, false);
        }

        // Reads optional layout overrides ("name x y z" per line); absent lines keep the
        // values above. The results are then scaled by the squeeze.
        private static void ReadLayout() {
            // Any load or parse failure logs a warning and keeps whatever values were read before
            // it; the scaling after the try block runs either way.
            try {
                string[] rows = SlAssets.LoadText("scp914_layout").Split('\n');
                foreach (string row in rows) {
                    string[] f = row.Trim().Split(' ');
                    // Rows with fewer than four fields are skipped, and unknown names fall through
                    // the switch.
                    if (f.Length < 4) { continue; }
                    System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                    Vector3 v = new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv));
                    switch (f[0]) {
                        case "stretch": K = v; break;
                        // The Y given for intake and output is discarded and recomputed below.
                        case "intake": Intake = new Vector3(v.x, 0f, v.z); break;
                        case "output": Output = new Vector3(v.x, 0f, v.z); break;
                        case "knob": KnobAt = v; break;
                        case "button": ButtonAt = v; break;
                    }
                }
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("SCP-914 layout: " + e.Message);
            }
            // With the default stretch, 0.280 × 1.945 = 0.5446, and the squeeze then makes it
            // about 0.708.
            Intake.y = 0.280f * K.y;
            Output.y = 0.250f * K.y;
            // Only the squeeze is applied to X and Z here; the stretch in K is not.
            Intake = Vector3.Scale(Intake, Squeeze);
            Output = Vector3.Scale(Output, Squeeze);
            KnobAt = Vector3.Scale(KnobAt, Squeeze);
            ButtonAt = Vector3.Scale(ButtonAt, Squeeze);
        }

        protected override void Awake() {
            base.Awake();
            Transform model = base.transform.Find("SL Model");
            button = base.transform.Find("scp914_button");
            // The knob starts at the angle for the current setting, so it does not swing when
            // spawned.
            knobAngle = Dial(setting);
            MakeDoors(model);
            MakeDial(model);
        }

        // The dial is built from primitives (a flat plate, a cylinder cap and a cube pointer),
        // with materials copied from the body's own material.
        private void MakeDial(Transform model) {
            // Each primitive loses its collider, so the dial parts add nothing to physics.
            GameObject Part(PrimitiveType type, Transform parent, Vector3 at, Vector3 size, Material m, string name) {
                GameObject g = GameObject.CreatePrimitive(type);
                Object.Destroy(g.GetComponent<Collider>());
                g.name = name;
                g.transform.SetParent(parent, false);
                g.transform.localPosition = at;
                g.transform.localScale = size;
                if (m) { g.GetComponent<MeshRenderer>().sharedMaterial = m; }
                return g;
            }
            // When the body renderer or its material is missing, Mat returns null and the parts
            // keep the primitive's default material.
            MeshRenderer bodyR = model ? model.Find("scp914_12")?.GetComponent<MeshRenderer>() : null;
            Material Mat(string name, Texture tex, Color d) {
                if (!bodyR || !bodyR.sharedMaterial) { return null; }
                Material m = new Material(bodyR.sharedMaterial) { name = name, mainTexture = tex, color = d };
                // The copied material drops the body's normal map and uses its own texture and
                // colour.
                if (m.HasProperty("_BumpMap")) { m.SetTexture("_BumpMap", null); }
                return m;
            }
            // The dial's depth is fixed here; it does not come from KnobAt.z.
            float faceZ = 0.53f;
            Vector3 at = new Vector3(KnobAt.x, KnobAt.y, faceZ);
            // Plate: a quad carrying the dial texture, turned 180 degrees to face the front.
            Part(PrimitiveType.Quad, base.transform, at + new Vector3(0f, 0.0600f, 0.0020f) * C, new Vector3(0.48f, 0.36f, 1f) * C, Mat("SCP-914 Dial", dialTex, Color.white), "SCP-914 Dial Plate").transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Knob: a group that turns, with a cap and a pointer.
            knob = new GameObject("SCP-914 Knob").transform;
            knob.SetParent(base.transform, false);
            knob.localPosition = at;
            // Turned 90 degrees about X so the cylinder's axis points along Z, the same axis the
            // knob group turns about in LateUpdate.
            Part(PrimitiveType.Cylinder, knob, new Vector3(0f, 0f, 0.028f) * C, new Vector3(0.15f, 0.025f, 0.15f) * C, Mat("SCP-914 Knob", null, new Color(0.13f, 0.11f, 0.09f)), "Cap").transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The pointer is set off-centre, so turning the group shows which setting is selected.
            Part(PrimitiveType.Cube, knob, new Vector3(0.058f, 0f, 0.058f) * C, new Vector3(0.08f, 0.020f, 0.012f) * C, Mat("SCP-914 Pointer", null, new Color(0.92f, 0.88f, 0.75f)), "Pointer");
        }

        // One hinged door per side, a flat cube panel with a small handle, plus a base plate.
        private void MakeDoors(Transform model) {
            MeshRenderer bodyR = model ? model.Find("scp914_12")?.GetComponent<MeshRenderer>() : null;
            Material mat = null;
            if (bodyR && bodyR.sharedMaterial) {
                mat = new Material(bodyR.sharedMaterial) { name = "SCP-914 Door", mainTexture = null };
                if (mat.HasProperty("_BumpMap")) { mat.SetTexture("_BumpMap", null); }
                mat.color = new Color(0.42f, 0.42f, 0.44f);
            }
            const float w = 0.74f;
            const float h = 0.51f;
            // i = 0 is the intake door on +X and i = 1 the output door on -X; sign mirrors the
            // hinge position, the panel's direction and the swing.
            for (int i = 0; i < 2; i++) {
                float sign = i == 0 ? 1f : -1f;
                Transform hinge = new GameObject(i == 0 ? "SCP-914 Intake Door" : "SCP-914 Output Door").transform;
                hinge.SetParent(base.transform, false);
                hinge.localPosition = S(new Vector3(sign * 1.225f, 0.030f, 0.23f));
                // The panel hangs along X from the hinge and stands on Y; Z is its thickness.
                GameObject panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(panel.GetComponent<Collider>());
                panel.name = "Panel";
                panel.transform.SetParent(hinge, false);
                Vector3 ps = S(new Vector3(w, h, 0.015f));
                panel.transform.localScale = ps;
                // Shifting the panel by -sign × half its width puts one edge on the hinge and lets
                // the panel reach toward the machine's centre, with its bottom at hinge height.
                panel.transform.localPosition = new Vector3(-sign * ps.x / 2f, ps.y / 2f, ps.z / 2f);
                MeshRenderer r = panel.GetComponent<MeshRenderer>();
                if (mat) { r.sharedMaterial = mat; }
                // The handle: a small cube just off the panel.
                GameObject tab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(tab.GetComponent<Collider>());
                tab.name = "Handle";
                tab.transform.SetParent(hinge, false);
                tab.transform.localScale = S(new Vector3(0.020f, 0.080f, 0.020f));
                // The handle sits 90% of the way across from the hinge and just in front of the
                // panel's face.
                tab.transform.localPosition = new Vector3(-sign * ps.x * 0.9f, ps.y * 0.5f, ps.z + tab.transform.localScale.z / 2f);
                if (mat) { tab.GetComponent<MeshRenderer>().sharedMaterial = mat; }
                doors[i] = hinge;
            }
            // Doors start fully open, which matches doorOpen's initial value of 1.
            SetDoors(1f);
            // Base: a flat plate under the body.
            GameObject baseTray = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(baseTray.GetComponent<Collider>());
            baseTray.name = "SCP-914 Base";
            baseTray.transform.SetParent(base.transform, false);
            // The base tray is squeezed but not stretched.
            baseTray.transform.localScale = Vector3.Scale(new Vector3(3.10f, 0.012f, 1.07f), Squeeze);
            baseTray.transform.localPosition = Vector3.Scale(new Vector3(0f, 0.006f, -0.015f), Squeeze);
            if (mat) { baseTray.GetComponent<MeshRenderer>().sharedMaterial = mat; }
        }

        /// <summary>
        /// open runs from 0 to 1 and maps to 0 to 105 degrees, mirrored per door: at full open the
        /// intake door turns +105 and the output door -105.
        /// </summary>
        private void SetDoors(float open) {
            for (int i = 0; i < 2; i++) {
                if (doors[i]) {
                    float sign = i == 0 ? 1f : -1f;
                    doors[i].localRotation = Quaternion.Euler(0f, sign * DoorOpenAngle * open, 0f);
                }
            }
        }

        /// <summary>
        /// 45 degrees per step, so the settings 0 to 4 point the knob at 0 to 180 degrees.
        /// </summary>
        private static float Dial(int s) { return 45f * s; }

        private void LateUpdate() {
            // The doors close at 3 per second, about 0.33 s, and open at 1.2 per second, about
            // 0.83 s.
            float want = Time.time < shutUntil ? 0f : 1f;
            float was = doorOpen;
            doorOpen = Mathf.MoveTowards(doorOpen, want, Time.deltaTime * (want < 0.5f ? 3.0f : 1.2f));
            // Hinges are rewritten only on frames where doorOpen changed.
            if (doorOpen != was) { SetDoors(Mathf.SmoothStep(0f, 1f, doorOpen)); }
            if (knob) {
                // At 360 degrees per second, a swing from Very Fine (180) back to Rough (0) takes
                // half a second.
                knobAngle = Mathf.MoveTowardsAngle(knobAngle, Dial(setting), Time.deltaTime * 360f);
                knob.localRotation = Quaternion.Euler(0f, 0f, knobAngle);
            }
            if (button) {
                pressed = Mathf.MoveTowards(pressed, 0f, Time.deltaTime);
                // The button sinks 0.024 along -Z for as long as pressed stays above zero.
                button.localPosition = ButtonAt - new Vector3(0f, 0f, pressed > 0f ? 0.024f : 0f);
            }
        }

        // Adds a copy of the template box collider, fitted to the given centre and size.
        internal static void Wall(BoxCollider template, Vector3 centre, Vector3 size) {
            // The copy goes under the template's parent and keeps its components, then gets a new
            // size.
            GameObject part = Object.Instantiate(template.gameObject, template.transform.parent, false);
            part.name = template.gameObject.name + " (part)";
            CandyValuables.FitBox(part.GetComponent<BoxCollider>(), new Bounds(centre, size), C);
        }

        protected override void HostWork(PlayerAvatar p) {
            // Each use moves to the next setting and wraps from Very Fine (4) back to Rough (0).
            setting = (setting + 1) % Settings.Length;
            // In multiplayer the RPC also reaches the host; offline the method is called directly
            // with default message info.
            if (SemiFunc.IsMultiplayer()) { photonView.RPC("DialRPC", RpcTarget.All, setting); }
            else { DialRPC(setting); }
        }

        [PunRPC]
        public void DialRPC(int s, PhotonMessageInfo info = default) {
            // Calls that MasterOnlyRPC rejects change nothing and play no sound.
            if (!SemiFunc.MasterOnlyRPC(info)) { return; }
            setting = s;
            SlAssets.Play(ding, base.transform.position, base.transform, 0.5f, 15f);
        }

        protected override void Update() {
            base.Update();
            // Only the host scans, and never during a cycle or outside a level run.
            if (!HeldLoot.IsHost || busy || !SemiFunc.RunIsLevel()) { return; }
            scan -= Time.deltaTime;
            if (scan > 0f) { return; }
            scan = 0.25f;
            List<PhysGrabObject> loot = LootInside(Intake, BoothHalf);
            loot.AddRange(ItemsInside(Intake, BoothHalf)); // shop items go through it too
            // Eight non-empty scans in a row (8 × 0.25 = 2 seconds) start a cycle, and a single
            // empty scan starts the count again. The list from the triggering scan goes to Refine.
            inside = loot.Count > 0 ? inside + 0.25f : 0f;
            if (inside >= 2f) { StartCoroutine(Refine(loot)); }
        }

        // True if the object was refined before; otherwise marks it and returns false.
        private static bool Refined(PhysGrabObject pgo) {
            // The marker stays on the object, so a second pass on Fine or Very Fine draws from the
            // 1:1 range instead.
            if (pgo.GetComponent<RefinedMark>()) { return true; }
            pgo.gameObject.AddComponent<RefinedMark>();
            return false;
        }

        private IEnumerator Refine(List<PhysGrabObject> loot) {
            busy = true;
            inside = 0f;
            // WorkingRPC starts the sound, button press, door closing and camera shake on every
            // client.
            if (SemiFunc.IsMultiplayer()) { photonView.RPC("WorkingRPC", RpcTarget.All); }
            else { WorkingRPC(); }
            yield return new WaitForSeconds(3f);
            List<PhysGrabObject> still = LootInside(Intake, BoothHalf);
            still.AddRange(ItemsInside(Intake, BoothHalf));
            // What somebody picked up back out of the booth mid-cycle is left alone.
            loot.RemoveAll(p => !still.Contains(p) || (p && p.playerGrabbing.Count > 0));
            foreach (PhysGrabObject pgo in loot) {
                if (!pgo || pgo.dead) { continue; }
                ItemAttributes ia = pgo.GetComponent<ItemAttributes>();
                // A shop item that is not a valuable always goes to RefineItem, whatever the
                // setting, and is never at risk of the bang.
                if (ia && !pgo.GetComponent<ValuableObject>()) {
                    RefineItem(pgo, ia);
                    continue;
                }
                ValuableObject vo = pgo.GetComponent<ValuableObject>();
                // Anything without a ValuableObject counts as worth 0 and is only moved.
                float was = vo ? vo.dollarValueCurrent : 0f;
                switch (setting) {
                    // Rough destroys the object, and continue skips the teleport; the message is
                    // sent once per object.
                    case 0: // Rough: destroyed
                        PhysGrabObjectImpactDetector gone = pgo.GetComponent<PhysGrabObjectImpactDetector>();
                        if (gone) { gone.DestroyObject(true, true); }
                        Say("SCP-914 (Rough): nothing comes out but dust."); continue;
                    case 1: // Coarse: 0.5x
                        // For example, $1000 becomes $500.
                        if (vo) { SetValue(vo, was * 0.5f); }
                        break;
                    case 2: // 1:1
                        // For example, $1000 becomes between $800 and $1250.
                        if (vo) { SetValue(vo, was * Random.Range(0.8f, 1.25f)); }
                        break;
                    case 3: // Fine: 1.2x to 1.6x, once per object
                        if (vo) {
                            // The first pass marks the object and multiplies by 1.2 to 1.6, so
                            // $1000 becomes $1200 to $1600; later passes use 0.8 to 1.25.
                            if (Refined(pgo)) { SetValue(vo, was * Random.Range(0.8f, 1.25f)); }
                            else { SetValue(vo, was * Random.Range(1.2f, 1.6f)); }
                        }
                        break;
                    case 4: // Very Fine: 2x to 3x once per object, or a bang
                        // The config risk is rolled per object before any revaluation, and it
                        // applies even when there is no ValuableObject.
                        if (Random.value < Plugin.MachineVeryFineRisk.Value) {
                            // The bang goes off at the output booth, not where the object stood.
                            Vector3 where = transform.TransformPoint(Output);
                            PhysGrabObjectImpactDetector gone2 = pgo.GetComponent<PhysGrabObjectImpactDetector>();
                            if (gone2) { gone2.DestroyObject(true, true); }
                            if (SemiFunc.IsMultiplayer()) { photonView.RPC("BangRPC", RpcTarget.All, where); }
                            else { BangRPC(where); }
                            continue;
                        }
                        if (vo) {
                            if (Refined(pgo)) { SetValue(vo, was * Random.Range(0.8f, 1.25f)); }
                            else { SetValue(vo, was * Random.Range(2f, 3f)); }
                        }
                        break;
                }
                // Every object that survives leaves at the output booth with the machine's
                // rotation.
                pgo.Teleport(transform.TransformPoint(Output), transform.rotation);
                // The message reports the new value rounded to whole dollars.
                if (vo) { Say(string.Format("SCP-914 ({0}): ${1}", Settings[setting], Mathf.RoundToInt(vo.dollarValueCurrent))); }
            }
            // busy clears only when the coroutine runs to its end.
            busy = false;
        }

        // Shop items (not valuables) lying ungrabbed inside the given box.
        private List<PhysGrabObject> ItemsInside(Vector3 localCentre, Vector3 halfSize) {
            List<PhysGrabObject> found = new List<PhysGrabObject>();
            // The box is rotated with the machine, takes every layer and ignores triggers. Each
            // collider maps to its parent PhysGrabObject, and duplicates and the machine itself
            // are dropped.
            foreach (Collider c in Physics.OverlapBox(transform.TransformPoint(localCentre), halfSize, transform.rotation, ~0, QueryTriggerInteraction.Ignore)) {
                PhysGrabObject pgo = c.GetComponentInParent<PhysGrabObject>();
                if (pgo && pgo != physGrabObject && !found.Contains(pgo) && !pgo.dead && pgo.playerGrabbing.Count <= 0
                        && pgo.GetComponent<ItemAttributes>() && !pgo.GetComponent<ValuableObject>()) {
                    found.Add(pgo);
                }
            }
            return found;
        }

        // On Fine and above a handgun becomes an A7 and a shotgun a COM-45; Rough destroys
        // any item; every other item comes out unchanged.
        private void RefineItem(PhysGrabObject pgo, ItemAttributes ia) {
            // The asset name is used when the item has one; matching below is by substring.
            string name = ia.item ? ia.item.name : pgo.name;
            Vector3 where = transform.TransformPoint(Output);
            Item make = null;
            // Only Fine (3) and Very Fine (4) swap guns.
            if (setting >= 3) {
                if (name.Contains("Gun Handgun")) { make = Weapons.A7Item; }
                else if (name.Contains("Gun Shotgun")) { make = Weapons.Com45Item; }
            }
            // The gun given up for parts leaves; on Rough nothing comes back at all.
            if (setting == 0 || make) {
                // The item is removed from StatsManager only when its instance name is set and
                // found there.
                if (StatsManager.instance && !string.IsNullOrEmpty(ia.instanceName) && StatsManager.instance.item.ContainsKey(ia.instanceName)) {
                    StatsManager.instance.ItemRemove(ia.instanceName);
                }
                PhysGrabObjectImpactDetector gone = pgo.GetComponent<PhysGrabObjectImpactDetector>();
                // Removal tries the impact detector first, then a network destroy in multiplayer,
                // then a plain Destroy.
                if (gone) { gone.DestroyObject(false, true); }
                else if (SemiFunc.IsMultiplayer()) { PhotonNetwork.Destroy(pgo.gameObject); }
                else { Destroy(pgo.gameObject); }
            }
            if (setting == 0) { Say("SCP-914 (Rough): nothing comes out but dust."); return; }
            if (make) {
                GameObject made = Items.SpawnItem(make, where, transform.rotation);
                if (made) { StartCoroutine(Keep(make, made)); }
                // The Replace turns "an COM" into "a COM" for the shotgun result.
                Say(("SCP-914 (" + Settings[setting] + "): out comes an " + make.itemName + "!").Replace("an COM", "a COM"));
                return;
            }
            // Any other item, on a setting other than Rough, comes out unchanged.
            pgo.Teleport(where, transform.rotation);
        }

        [PunRPC]
        public void WorkingRPC(PhotonMessageInfo info = default) {
            if (!SemiFunc.MasterOnlyRPC(info)) { return; }
            SlAssets.Play(clockwork, base.transform.position, base.transform, 1f, 20f);
            pressed = 0.5f;
            // A new call only pushes the closing time later.
            shutUntil = Time.time + 3.1f;
            GameDirector.instance.CameraImpact.ShakeDistance(2f, 1f, 8f, base.transform.position, 0.5f);
        }

        // Very Fine's bang reuses the rubber duck's explosion, copied onto a private holder
        // that survives scene loads.
        private static ParticleScriptExplosion boom;

        [PunRPC]
        public void BangRPC(Vector3 at, PhotonMessageInfo info = default) {
            if (!SemiFunc.MasterOnlyRPC(info)) { return; }
            Explode(at, 0.8f, 30, 60);
        }

        internal static void Explode(Vector3 at, float size, int damage, int enemyDamage) {
            // The explosion component is built on first use. If the duck prefab or its explosion
            // is missing, the call does nothing and the next call tries again.
            if (!boom) {
                GameObject duck = Resources.Load<GameObject>("Items/Item Rubber Duck");
                ParticleScriptExplosion src = duck ? duck.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
                if (!src) { return; }
                GameObject holder = new GameObject("SCPItems Explosions");
                Object.DontDestroyOnLoad(holder);
                boom = holder.AddComponent<ParticleScriptExplosion>();
                // The duck's explosion component is the source here and the new holder's component
                // is the target.
                FieldCopy.Values(src, boom);
            }
            // The size and both damage values come from the caller; BangRPC passes 0.8, 30 and 60.
            boom.Spawn(at, size, damage, enemyDamage, 1.5f, false, false, 1f, 0f);
        }

        /// <summary>
        /// Empty marker: its presence on an object is the whole flag that Refined reads.
        /// </summary>
        internal class RefinedMark : MonoBehaviour {
        }
    }
}
