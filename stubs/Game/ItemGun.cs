// Stand-in for the game's ItemGun, ItemGunBullet, ItemGunLaser and ItemMelee (written from the plug-in's callers;
// not the game's code). A gun fires when its ItemToggle flips; each shot drains the battery, casts its bullets
// from the muzzle and hits what they reach through the bullet's (or the laser's) HurtCollider. A melee
// swing hits what its HurtCollider touches.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ItemGun : MonoBehaviour
{
    public enum State { Idle, OutOfAmmo, BuildUp, Shooting, Reloading }

    public State stateCurrent;
    public float stateTimer;
    public Transform gunMuzzle;
    public GameObject bulletPrefab;
    public GameObject muzzleFlashPrefab;
    public int numberOfBullets = 1;
    public float gunRange = 50f;
    public float gunRandomSpread;
    public float gunRecoilForce;
    public float cameraShakeMultiplier = 1f;
    public float shootCooldown;
    public float shootCooldownTimer;
    public float buildUpTime;
    public float shootTime;
    public float batteryDrain;
    public bool batteryDrainFullBar;
    public float misfirePercentageChange;
    public Sound soundShoot;
    public Sound soundShootGlobal;
    public Sound soundNoAmmoClick;
    public ItemToggle itemToggle;
    public ItemBattery itemBattery;
    public ItemEquippable itemEquippable;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    private bool toggleLast;

    private void Start()
    {
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
        if (!itemBattery) itemBattery = GetComponent<ItemBattery>();
        if (!itemEquippable) itemEquippable = GetComponent<ItemEquippable>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (itemToggle) toggleLast = itemToggle.toggleState;
    }

    private void Update()
    {
        if (shootCooldownTimer > 0f) shootCooldownTimer -= Time.deltaTime;
        bool pressed = itemToggle && itemToggle.toggleState != toggleLast;
        if (itemToggle) toggleLast = itemToggle.toggleState;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        switch (stateCurrent)
        {
            case State.Idle:
                if (!pressed) break;
                if (buildUpTime <= 0f) Shoot();
                else
                {
                    stateCurrent = State.BuildUp;
                    stateTimer = buildUpTime;
                }
                break;
            case State.BuildUp:
                if ((stateTimer -= Time.deltaTime) > 0f) break;
                stateCurrent = State.Shooting;
                stateTimer = shootTime;
                Shoot();
                break;
            case State.Shooting:
                if ((stateTimer -= Time.deltaTime) <= 0f) stateCurrent = State.Idle;
                break;
        }
    }

    // False when cooling down or out of battery (a dry click).
    public bool Shoot()
    {
        if (shootCooldownTimer > 0f || (itemBattery && itemBattery.batteryLifeInt <= 0)) return false;
        shootCooldownTimer = shootCooldown;
        if (itemBattery)
        {
            if (batteryDrainFullBar) itemBattery.RemoveFullBar(1);
            else itemBattery.Drain(batteryDrain);
        }
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ShootRPC", RpcTarget.All);
        else ShootRPC();
        return true;
    }

    [PunRPC]
    public void ShootRPC()
    {
        Transform muzzle = gunMuzzle ? gunMuzzle : transform;
        ItemGunLaser laser = GetComponent<ItemGunLaser>();
        for (int i = 0; i < Mathf.Max(1, numberOfBullets); i++)
        {
            Quaternion spread = Quaternion.Euler(Random.Range(-gunRandomSpread, gunRandomSpread), Random.Range(-gunRandomSpread, gunRandomSpread), 0f);
            Vector3 direction = muzzle.rotation * spread * Vector3.forward;
            bool found = false;
            RaycastHit nearest = default;
            foreach (RaycastHit h in Physics.RaycastAll(muzzle.position, direction, gunRange, ~0, QueryTriggerInteraction.Ignore))
                if (!h.transform.IsChildOf(transform) && (!found || h.distance < nearest.distance))
                {
                    nearest = h;
                    found = true;
                }

            GameObject bullet = bulletPrefab ? Instantiate(bulletPrefab, muzzle.position, Quaternion.LookRotation(direction)) : null;
            ItemGunBullet shot = bullet ? bullet.GetComponent<ItemGunBullet>() : null;
            if (shot)
            {
                shot.bulletHit = found;
                shot.hitPosition = found ? nearest.point : muzzle.position + direction * gunRange;
            }
            if (bullet) Destroy(bullet, 1f);   // a shot shows for a moment, then goes
            HurtCollider hurt = bullet ? bullet.GetComponentInChildren<HurtCollider>(true)
                : laser && laser.semiLaser ? laser.semiLaser.GetComponentInChildren<HurtCollider>(true) : null;
            if (found && hurt && SemiFunc.IsMasterClientOrSingleplayer()) hurt.Hit(nearest.collider.gameObject);
        }
        if (muzzleFlashPrefab) Destroy(Instantiate(muzzleFlashPrefab, muzzle.position, muzzle.rotation), 1f);
        if (physGrabObject && physGrabObject.rb) physGrabObject.rb.AddForce(-muzzle.forward * gunRecoilForce, ForceMode.Impulse);
    }
}

public class ItemGunBullet : MonoBehaviour
{
    public bool bulletHit;
    public Vector3 hitPosition;
}

public class ItemGunLaser : MonoBehaviour
{
    public Transform muzzleTransform;
    public SemiLaser semiLaser;
    public Sound soundBuildup;
    public Sound soundReload;
}

public class ItemMelee : MonoBehaviour
{
    public enum State { Idle, Swinging }

    public State currentState;
    public HurtCollider hurtCollider;
    public Sound soundSwing;
    public float swingSpeed = 4f;
    public PhysGrabObject physGrabObject;

    private void Start()
    {
        if (!hurtCollider) hurtCollider = GetComponentInChildren<HurtCollider>(true);
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
    }

    private readonly HashSet<GameObject> struck = new HashSet<GameObject>();

    // Swinging while held and moved fast enough; otherwise the hurt collider rests.
    private void Update()
    {
        if (physGrabObject && physGrabObject.grabbed && physGrabObject.rb && physGrabObject.rb.linearVelocity.magnitude >= swingSpeed)
        {
            StateSwinging();
            Strike();
        }
        else
        {
            currentState = State.Idle;
            if (hurtCollider) hurtCollider.enabled = false;
            struck.Clear();
        }
    }

    // A swing's hurt collider hits what its box touches, each thing once a swing.
    private void Strike()
    {
        Collider box = hurtCollider && hurtCollider.enabled ? hurtCollider.GetComponent<Collider>() : null;
        if (!box) return;
        Bounds b = box.bounds;
        foreach (Collider c in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            if (!c.transform.IsChildOf(transform) && struck.Add(c.gameObject)) hurtCollider.Hit(c.gameObject);
    }

    public void StateSwinging()
    {
        currentState = State.Swinging;
        if (hurtCollider) hurtCollider.enabled = true;
    }
}
