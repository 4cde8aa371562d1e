/*
 * Declares the access-check attribute in this assembly, so the runtime lets mod code use
 * non-public members of the game's and Photon's assemblies listed below.
 */
using System;
using System.Runtime.CompilerServices;

// Let mod code reach the game's internals directly
[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]
[assembly: IgnoresAccessChecksTo("PhotonUnityNetworking")]
[assembly: IgnoresAccessChecksTo("PhotonRealtime")]
[assembly: IgnoresAccessChecksTo("Photon3Unity3D")]

namespace System.Runtime.CompilerServices {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute: Attribute {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
