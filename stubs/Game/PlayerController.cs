// Stand-in for the game's PlayerController, the local player's movement (written from the plug-in's callers;
// not the game's code). Overrides hold their value while their timer runs, then fall back to neutral.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public float EnergyStart = 100f, EnergyCurrent = 100f;
    public float InputDisableTimer;

    public float overrideSpeedMultiplier = 1f, overrideSpeedTimer;
    public float overrideLookSpeedMultiplier = 1f, overrideLookSpeedTimer;
    public float overrideVoicePitch = 1f, overrideVoicePitchTimer;
    public float antiGravityTimer, featherTimer;
    public Vector3 moveForceDirection;
    public float moveForceAmount, moveForceTimer;

    public void OverrideSpeed(float speedMulti, float time, float lerp = -1f)
    {
        overrideSpeedMultiplier = speedMulti;
        overrideSpeedTimer = time;
    }

    public void OverrideLookSpeed(float lookSpeed, float lerpIn, float lerpOut, float time)
    {
        overrideLookSpeedMultiplier = lookSpeed;
        overrideLookSpeedTimer = time;
    }

    public void OverrideVoicePitch(float pitch, float lerpIn, float lerpOut, float time)
    {
        overrideVoicePitch = pitch;
        overrideVoicePitchTimer = time;
    }

    public void AntiGravity(float time) => antiGravityTimer = time;

    public void Feather(float time) => featherTimer = time;

    public void MoveForce(Vector3 direction, float amount, float time)
    {
        moveForceDirection = direction;
        moveForceAmount = amount;
        moveForceTimer = time;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (InputDisableTimer > 0f) InputDisableTimer -= dt;
        if (antiGravityTimer > 0f) antiGravityTimer -= dt;
        if (featherTimer > 0f) featherTimer -= dt;
        if (overrideSpeedTimer > 0f && (overrideSpeedTimer -= dt) <= 0f) overrideSpeedMultiplier = 1f;
        if (overrideLookSpeedTimer > 0f && (overrideLookSpeedTimer -= dt) <= 0f) overrideLookSpeedMultiplier = 1f;
        if (overrideVoicePitchTimer > 0f && (overrideVoicePitchTimer -= dt) <= 0f) overrideVoicePitch = 1f;
    }

    private void FixedUpdate()
    {
        if (rb) rb.useGravity = antiGravityTimer <= 0f;
        if (moveForceTimer <= 0f) return;
        moveForceTimer -= Time.fixedDeltaTime;
        if (rb) rb.AddForce(moveForceDirection * moveForceAmount, ForceMode.Force);
    }
}
