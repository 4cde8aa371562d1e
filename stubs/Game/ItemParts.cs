// Stand-in for the game's ItemToggle, ItemBattery and ItemEquippable (written from the plug-in's callers; not the
// game's code). The local player holding an item toggles it with the Interact key.
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool disabled;
    public int playerTogglePhotonID = -1;
    public UnityEvent onToggle = new UnityEvent();
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    private bool interactHeld;

    private void Start()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
    }

    // Flips on the frame the key goes down.
    private void Update()
    {
        bool held = SemiFunc.InputDown(InputKey.Interact);
        bool pressed = held && !interactHeld;
        interactHeld = held;
        if (!pressed || disabled || !physGrabObject || !physGrabObject.grabbedLocal || !PlayerAvatar.instance) return;
        PhotonView view = PlayerAvatar.instance.photonView;
        ToggleItem(!toggleState, view ? view.ViewID : -1);
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ToggleItemRPC", RpcTarget.All, toggle, player);
        else ToggleItemRPC(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player) => ToggleItemLogic(toggle, player);

    public void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
        onToggle?.Invoke();
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars;
    public bool autoDrain;
    public bool batteryActive;
    public bool isUnchargable;
    public bool onlyShowWhenItemToggleIsOn;
    public Transform batteryTransform;
    public float upOffset;

    public int batteryLifeInt => Mathf.RoundToInt(batteryLife);

    public void Drain(float amount) => batteryLife = Mathf.Max(0f, batteryLife - amount);

    public void RemoveFullBar(int bars) => Drain(bars * 100f / Mathf.Max(1, batteryBars));
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}
