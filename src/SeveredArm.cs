/*
 * Dress makes the "SL Model" child look like one player's arm by copying that arm renderer's mesh,
 * world scale and cloned materials, and then refits the box collider around it. Start calls Dress
 * with a player view ID and side taken from the Photon instantiation data. The dressed flag turns
 * any later call into a no-op. The cloned materials belong to this object and are destroyed in
 * OnDestroy.
 */
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// The arm a greedy player loses: it copies the mesh and materials of that player's own arm,
/// taken from the instantiation data or a direct call.
/// </summary>
internal class SeveredArm : MonoBehaviour
{
    /// <summary>The collider fitted around the copied arm mesh.</summary>
    public BoxCollider box;
    private bool dressed;
    private Material[] ownMats;

    private void Start()
    {
        var data = GetComponent<PhotonView>()?.InstantiationData;
        // The data must hold at least two entries, the player view ID first and the side second.
        if (data != null && data.Length >= 2)
        {
            Dress((int)data[0], (int)data[1]);
        }
    }

    internal void Dress(int playerViewID, int side)
    {
        if (dressed)
        {
            return;
        }

        var source = CandyEffects.ArmRenderer(SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID), side);
        // If no arm renderer is found, dressed stays false, so a later call can still try again.
        if (source == null)
        {
            return;
        }

        dressed = true;

        var model = transform.Find("SL Model");
        var filter = source.GetComponent<MeshFilter>();
        model.GetComponent<MeshFilter>().sharedMesh = filter.sharedMesh;

        var materials = source.sharedMaterials;
        for (var i = 0; i < materials.Length; i++)
        {
            if (materials[i] == null)
            {
                continue;
            }

            // Each material is copied so that changing the overlay does not alter the player's own
            // arm.
            materials[i] = new Material(materials[i]);
            // The overlay amount is set to zero on the copy only, and only when its shader has
            // that property.
            if (materials[i].HasProperty(HurtAmount))
            {
                materials[i].SetFloat(HurtAmount, 0f);
            }
        }

        model.GetComponent<MeshRenderer>().sharedMaterials = materials;
        ownMats = materials;

        // The source's lossyScale is used so the copy matches the arm's size in the world.
        model.localScale = source.transform.lossyScale;

        if (box != null)
        {
            var bounds = filter.sharedMesh.bounds;
            var scaled = new Bounds(Vector3.Scale(bounds.center, model.localScale),
                Vector3.Scale(bounds.size, model.localScale));
            // The box is padded by 20% and kept at least 0.08 on each axis; for example, a size of
            // 0.05, 0.3, 0.05 becomes 0.06, 0.36, 0.06 and then 0.08, 0.36, 0.08.
            scaled.size = Vector3.Max(scaled.size * 1.2f, Vector3.one * 0.08f);
            CandyValuables.FitBox(box, scaled, 1f);
        }
    }

    private static readonly int HurtAmount = Shader.PropertyToID("_ColorOverlayAmount");

    /// <summary>
    /// Only the material copies made in Dress are destroyed; the shared mesh is left alone.
    /// </summary>
    private void OnDestroy()
    {
        if (ownMats != null)
        {
            foreach (var material in ownMats)
            {
                if (material != null)
                {
                    Object.Destroy(material);
                }
            }
        }
    }
}
