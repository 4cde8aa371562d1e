// Stand-in for Photon Voice's Recorder (written from the plug-in's callers; not Photon's code).
// Reached only by reflection through PlayerVoiceChat.recorder.
namespace Photon.Voice.Unity;

public class Recorder
{
    public bool TransmitEnabled { get; set; }
}
