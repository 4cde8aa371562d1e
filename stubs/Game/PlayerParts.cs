// Stand-in for the game's player parts: PlayerAvatarVisuals, PlayerCosmetics, PlayerVisionTarget, PlayerDeathHead,
// PlayerTumble and WorldSpaceUIPlayerName (written from the plug-in's callers; not the game's code).
using System.Collections.Generic;
using UnityEngine;

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform attachPointTopHeadMiddle, bodyTopSideTransform, bodyTopUpTransform, headLookAtTransform,
        headSideTransform, headUpTransform, leanTransform, legTwistTransform, tiltTransform;

    // The body the host's player is drawn with: arms under "Player Spring Impulse - Arm Left/Right", head points.
    internal static PlayerAvatarVisuals Create(Transform player)
    {
        var v = PlayerAvatar.Part<PlayerAvatarVisuals>(player.gameObject, "Player Visuals");
        Transform t = v.transform;
        v.leanTransform = PlayerAvatar.Child(t, "Lean", Vector3.zero);
        v.tiltTransform = PlayerAvatar.Child(v.leanTransform, "Tilt", Vector3.zero);
        v.legTwistTransform = PlayerAvatar.Child(v.tiltTransform, "Leg Twist", Vector3.zero);
        v.bodyTopUpTransform = PlayerAvatar.Child(v.tiltTransform, "Body Top Up", Vector3.up * 0.9f);
        v.bodyTopSideTransform = PlayerAvatar.Child(v.bodyTopUpTransform, "Body Top Side", Vector3.zero);
        v.headUpTransform = PlayerAvatar.Child(v.bodyTopSideTransform, "Head Up", Vector3.up * 0.5f);
        v.headSideTransform = PlayerAvatar.Child(v.headUpTransform, "Head Side", Vector3.zero);
        v.headLookAtTransform = PlayerAvatar.Child(v.headSideTransform, "Head Look At", Vector3.forward);
        v.attachPointTopHeadMiddle = PlayerAvatar.Child(v.headSideTransform, "Attach Point Top Head Middle", Vector3.up * 0.25f);
        foreach (string side in new[] { "Left", "Right" })
        {
            Transform arm = PlayerAvatar.Child(v.bodyTopSideTransform, "Player Spring Impulse - Arm " + side, Vector3.zero);
            GameObject mesh = PlayerAvatar.Child(arm, "mesh_arm_" + side.ToLowerInvariant(), Vector3.down * 0.3f).gameObject;
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "mesh_arm_" + side.ToLowerInvariant() };
            mesh.AddComponent<MeshRenderer>();
        }
        return v;
    }
}

public class PlayerCosmetics : MonoBehaviour
{
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent;
        public List<Transform> baseMeshes = new();
    }

    public List<CosmeticParent> cosmeticParents = new();
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float tumbleOverrideTimer;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (playerAvatar) playerAvatar.isTumbling = isTumbling;
    }

    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = time;

    public void TumbleForce(Vector3 force)
    {
        Rigidbody rb = playerAvatar ? playerAvatar.rb : GetComponentInParent<Rigidbody>();
        if (rb) rb.AddForce(force, ForceMode.Impulse);
    }

    private void Update()
    {
        if (tumbleOverrideTimer <= 0f) return;
        tumbleOverrideTimer -= Time.deltaTime;
        if (tumbleOverrideTimer <= 0f && playerAvatar) playerAvatar.isTumbling = false;
    }
}
