// Stand-in for REPOLib's own BepInEx plug-in entry (written from the plug-in's dependency on it; not REPOLib's code).
using BepInEx;

namespace REPOLib;

[BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
public class REPOLibPlugin : BaseUnityPlugin
{
}
