// Stand-in for the game's ValuableObject and the small valuable types: Value, ValuableVolume, NotValuableObject,
// SurplusValuable, Trap, TVCartoonController (written from the plug-in's callers; not the game's code).
// The host rolls a valuable's worth from its Value preset when it starts; breaking lowers dollarValueCurrent.
using Photon.Pun;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public PhotonView photonView;
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;
    public Value valuePreset;
    public Durability durabilityPreset;
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    public ValuableVolume.Type volumeType;

    private void Start()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
    }

    public void DollarValueSetLogic()
    {
        if (dollarValueSet || !valuePreset) return;
        float value = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax));
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC(nameof(DollarValueSetRPC), RpcTarget.All, value);
        else DollarValueSetRPC(value);
    }

    [PunRPC]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big }
}

public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth;
}

public class SurplusValuable : MonoBehaviour
{
}

public class Trap : MonoBehaviour
{
}

public class TVCartoonController : MonoBehaviour
{
}
