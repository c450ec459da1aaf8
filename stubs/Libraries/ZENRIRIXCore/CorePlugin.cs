// Stand-in for the ZENRIRIXCore library plug-in (com.zenririx.core): listed as a loaded plug-in so
// that parts with a hard dependency on it load.
using BepInEx;

namespace ZENRIRIXCore
{
    [BepInPlugin("com.zenririx.core", "ZENRIRIXCore", "1.0.14")]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        private void Awake() => Logger.LogInfo("ZENRIRIXCore ready: monitor leases, ship systems, interior placement.");
    }
}
