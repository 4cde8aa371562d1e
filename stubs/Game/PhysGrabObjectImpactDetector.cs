// Stand-in for the game's PhysGrabObjectImpactDetector (written from the plug-in's callers; not the game's code).
// A collision's speed makes a light, medium or heavy impact; a valuable loses that share of its original value,
// and is destroyed (onDestroy fires) when its value runs out. Medium and heavy impacts draw enemies near to look.
using UnityEngine;
using UnityEngine.Events;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    public bool isValuable, isIndestructible, indestructibleBreakEffects = true, destroyDisable, inCart;
    public int breakLevelHeavy = 0, breakLevelMedium = 1, breakLevelLight = 2;
    public float impactSpeedLight = 1.5f, impactSpeedMedium = 3f, impactSpeedHeavy = 6f;
    public float breakShareLight = 0.05f, breakShareMedium = 0.15f, breakShareHeavy = 0.3f;
    public float enemyInvestigateDisableTimer, impactInvestigateRange = 10f;
    public UnityEvent onImpactLight = new(), onImpactMedium = new(), onImpactHeavy = new(), onDestroy = new();

    private void Awake() => Wire();

    private void Start() => Wire();

    private void Wire()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (!valuableObject) valuableObject = GetComponent<ValuableObject>();
        if (valuableObject) isValuable = true;
    }

    private bool Indestructible => isIndestructible || (physGrabObject && physGrabObject.overrideIndestructibleTimer > 0f);

    private void Update()
    {
        if (enemyInvestigateDisableTimer > 0f) enemyInvestigateDisableTimer -= Time.deltaTime;
    }

    public void OverrideEnemyInvestigateDisable(float time) => enemyInvestigateDisableTimer = time;

    private void OnCollisionEnter(Collision collision)
    {
        float speed = collision.relativeVelocity.magnitude;
        Vector3 at = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
        if (speed < impactSpeedLight) return;
        if (speed >= impactSpeedMedium && enemyInvestigateDisableTimer <= 0f && SemiFunc.IsMasterClientOrSingleplayer())
            SemiFunc.EnemyInvestigate(at, impactInvestigateRange);
        if (speed >= impactSpeedHeavy) { onImpactHeavy.Invoke(); BreakHeavy(at); }
        else if (speed >= impactSpeedMedium) { onImpactMedium.Invoke(); BreakMedium(at); }
        else { onImpactLight.Invoke(); BreakLight(at, true); }
    }

    private float Share(float share) => valuableObject ? valuableObject.dollarValueOriginal * share : 0f;

    public void BreakLight(Vector3 position, bool loseValue) => Break(loseValue ? Share(breakShareLight) : 0f, position, breakLevelLight);

    public void BreakMedium(Vector3 position) => Break(Share(breakShareMedium), position, breakLevelMedium);

    public void BreakHeavy(Vector3 position) => Break(Share(breakShareHeavy), position, breakLevelHeavy);

    public void Break(float valueLost, Vector3 position, int breakLevel)
    {
        if (Indestructible || !valuableObject || (physGrabObject && physGrabObject.dead)) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f && !destroyDisable) DestroyObject(true);
    }

    public void DestroyObject(bool effects = true, bool force = false)
    {
        if (physGrabObject && physGrabObject.dead) return;
        onDestroy.Invoke();
        if (physGrabObject) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }
}
