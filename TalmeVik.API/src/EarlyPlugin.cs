using BepInEx;

namespace TalmeVik.API;

/// <summary>Starts the stub bridge as soon as BepInEx loads this plugin.</summary>
[BepInPlugin(Guid, "TalmeVik API Early", Plugin.Version)]
internal sealed class EarlyPlugin : BaseUnityPlugin
{
    public const string Guid = "__talmeVik.valheim.api.early";

    private void Awake()
    {
        StubBridge.Start();
    }
}
