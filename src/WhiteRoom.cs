/*
 * Builds a white room high above the level for the local player, with a figure that turns toward
 * them. Visit creates the singleton and loads its sounds the first time, then resets the timers
 * and return pose and builds the room once. While time is left, Update turns the figure, manages
 * the white overlay and moves the player in locally if they still haven't arrived. After time runs
 * out, it waits 1.5 seconds for the host to bring the player back; if the player is still up
 * there, it moves them back itself and then destroys the room. LateUpdate and OnGUI fade and draw
 * the white overlay.
 */
using UnityEngine;

namespace SCPItems
{
    // SCP-1499: a white room with a figure standing in it that turns to face whoever
    // visits. The room is built locally for whoever used the respirator, like Vanish.
    internal class WhiteRoom : MonoBehaviour
    {
        private static WhiteRoom instance;
        private static AudioClip breath;
        private static AudioClip sting;

        private GameObject room;
        private Transform oldMan;
        /// <summary>
        /// Seconds left in the visit.
        /// </summary>
        private float left;
        /// <summary>
        /// The overlay's alpha, from 0 to 1.
        /// </summary>
        private float white;
        private AudioSource breathing;

        private Vector3 back;
        private Quaternion backRot;
        private float waitBack;
        /// <summary>
        /// A Time.time deadline: after it, a player who is still far below gets moved in locally.
        /// </summary>
        private float arriveBy;

        // Off in the sky, away from any level.
        private static Vector3 Origin => new Vector3(0f, 900f, 0f);
        /// <summary>
        /// 0.15 above the floor surface at local y 0, and 3.5 toward the -z wall, so the player
        /// faces the figure at z 3.8.
        /// </summary>
        internal static Vector3 Arrival => Origin + new Vector3(0f, 0.15f, -3.5f);

        internal static void Visit(float seconds, Vector3 back, Quaternion backRot)
        {
            if (!instance)
            {
                var holder = new GameObject("SCPItems SCP-1499");
                DontDestroyOnLoad(holder);
                instance = holder.AddComponent<WhiteRoom>();
                breath = SlAssets.LoadSound("scp106_breath");
                sting = SlAssets.LoadSound("scp106_sting");
            }
            // A second Visit during a visit resets the timers and keeps the existing room, because
            // Make returns early.
            instance.left = seconds;
            instance.white = 1f;
            instance.back = back;
            instance.backRot = backRot;
            instance.waitBack = 1.5f;
            instance.arriveBy = Time.time + 0.9f;
            instance.Make();
        }

        private void Make()
        {
            if (room) return;

            room = new GameObject("SCP-1499 Room");
            room.transform.position = Origin;

            var mat = SlAssets.MakeMaterial(Build.ItemMaterial, "SCP-1499 White",
                Texture2D.whiteTexture, null);

            void Slab(Vector3 at, Vector3 size)
            {
                var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                c.transform.SetParent(room.transform, false);
                c.transform.localPosition = at;
                c.transform.localScale = size;
                c.GetComponent<Renderer>().sharedMaterial = mat;
            }
            // The slabs leave an inside space of 9 × 4 × 11, with the floor top at y 0, the
            // ceiling underside at y 4 and the walls' inner faces at x ±4.5 and z ±5.5.
            Slab(new Vector3(0, -0.25f, 0), new Vector3(9f, 0.5f, 11f));     // floor
            Slab(new Vector3(0, 4.25f, 0), new Vector3(9f, 0.5f, 11f));      // ceiling
            Slab(new Vector3(-4.75f, 2f, 0), new Vector3(0.5f, 4f, 11f));    // walls
            Slab(new Vector3(4.75f, 2f, 0), new Vector3(0.5f, 4f, 11f));
            Slab(new Vector3(0, 2f, -5.75f), new Vector3(9f, 4f, 0.5f));
            Slab(new Vector3(0, 2f, 5.75f), new Vector3(9f, 4f, 0.5f));

            // Even, bright light with soft shadows.
            for (int i = 0; i < 4; i++)
            {
                var lt = new GameObject("Light").AddComponent<Light>();
                lt.transform.SetParent(room.transform, false);
                // Index i gives the corners (-2.5, -2.5), (2.5, -2.5), (-2.5, 2.5) and (2.5, 2.5)
                // at 3.6 height.
                lt.transform.localPosition = new Vector3(i % 2 == 0 ? -2.5f : 2.5f, 3.6f, i < 2 ? -2.5f : 2.5f);
                lt.type = LightType.Point;
                lt.range = 12f;
                lt.intensity = 2.2f;
                lt.color = new Color(1f, 0.98f, 0.95f);
                lt.shadows = LightShadows.Soft;
            }

            // The figure.
            var man = new GameObject("The Old Man");
            man.transform.SetParent(room.transform, false);
            man.transform.localPosition = new Vector3(0f, 0f, 3.8f);
            Build.Model(man.transform, Build.ItemMaterial, new[] { "scp106" }, false, 1f);

            var size = Build.Bounds(new[] { "scp106" }).size;
            var col = man.AddComponent<CapsuleCollider>();
            col.height = size.y;
            // The radius is 30% of the widest horizontal extent, clamped between 0.2 and 0.45; for
            // example, a width of 1 gives 0.3.
            col.radius = Mathf.Clamp(Mathf.Max(size.x, size.z) * 0.3f, 0.2f, 0.45f);
            // Centring at half height makes the capsule run from y 0 up to the model's height.
            col.center = new Vector3(0f, size.y / 2f, 0f);

            oldMan = man.transform;
            breathing = SlAssets.Loop(breath, man.transform, 0.5f, 14f);
        }

        private void Update()
        {
            if (!room) return;

            var player = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;

            if (left > 0f)
            {
                left -= Time.deltaTime;

                if (player && oldMan)
                {
                    var toMe = player.transform.position - oldMan.position;
                    toMe.y = 0f;
                    // Skips turning within 0.1 units horizontally, where LookRotation would get an
                    // almost zero vector.
                    if (toMe.sqrMagnitude > 0.01f)
                        oldMan.rotation = Quaternion.Slerp(oldMan.rotation, Quaternion.LookRotation(toMe),
                            Time.deltaTime * 1.5f);
                }

                // Fade to white over the last 0.6 seconds, otherwise clear.
                if (left <= 0.6f) white = Mathf.Max(white, 1f - left / 0.6f);
                else white = Mathf.MoveTowards(white, 0f, Time.deltaTime * 1.2f);

                // If the player hasn't arrived in the room yet, move them there locally.
                if (player && Time.time > arriveBy && player.transform.position.y < Origin.y - 20f)
                {
                    Plugin.Log.LogDebug("SCP-1499: not in the room yet, moving there locally.");
                    Put(Arrival, Quaternion.LookRotation(Vector3.forward));
                    arriveBy = Time.time + 0.5f;
                }
                return;
            }

            white = 1f;
            // Still above y 800 means the player hasn't been sent back.
            bool here = player && player.transform.position.y > Origin.y - 100f;
            if (here)
            {
                waitBack -= Time.deltaTime;
                // 1.5 seconds of grace for the host to return the player first.
                if (waitBack > 0f) return;
            }

            if (here)
            {
                Plugin.Log.LogWarning("SCP-1499: no return from the host, going back locally.");
                Put(back + Vector3.up * 0.1f, backRot);
            }

            // The room is destroyed whether or not the player had to be moved.
            Destroy(room);
            room = null;
        }

        // A physics body doesn't follow transform writes, so move both.
        private static void Put(Vector3 at, Quaternion rot)
        {
            var pc = PlayerController.instance;
            if (!pc) return;
            pc.transform.SetPositionAndRotation(at, rot);
            // Velocity is zeroed, so the player doesn't carry momentum into the new spot.
            if (pc.rb) { pc.rb.position = at; pc.rb.linearVelocity = Vector3.zero; }
            var avatar = pc.playerAvatarScript;
            if (avatar && avatar.rb) { avatar.rb.position = at; avatar.transform.position = at; }
        }

        // Fade the white out once the room is gone.
        private void LateUpdate()
        {
            // At 1.5 per second, full white clears in about 0.67 seconds.
            if (!room && white > 0f) white = Mathf.MoveTowards(white, 0f, Time.deltaTime * 1.5f);
        }

        private void OnGUI()
        {
            if (Build.MenuOpen || white <= 0.01f || Event.current.type != EventType.Repaint) return;
            var old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, white);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        internal static void Sting(Vector3 at)
        {
            // Played at a fixed point with no parent, so it doesn't follow anything.
            SlAssets.Play(sting, at, null, 0.6f, 15f);
        }
    }
}
