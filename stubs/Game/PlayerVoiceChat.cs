// Stand-in for the game's PlayerVoiceChat (written from the plug-in's callers; not the game's code).
// clipLoudness is the voice loudness the host sets (talking); the recorder transmits while enabled.
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerVoiceChat : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public AudioMixerGroup mixerMicrophoneSound, mixerMicrophoneSpectate, mixerTTSSound;
    public GameObject TTSprefab;
    public float clipLoudness;
    public Recorder recorder = new();

    private void Update()
    {
        // A living player's voice comes from their head.
        if (playerAvatar && !playerAvatar.isDisabled)
            transform.position = playerAvatar.PlayerVisionTarget ? playerAvatar.PlayerVisionTarget.VisionTransform.position : playerAvatar.transform.position;
        TransmitEnabledTick();
    }

    public void TransmitEnabledTick()
    {
        if (recorder != null) recorder.TransmitEnabled = isActiveAndEnabled;
    }
}
