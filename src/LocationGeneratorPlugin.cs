/*
 * The BepInEx entry point. Awake applies this assembly's Harmony patches, hooks up Server
 * Devcommands compatibility and the connection handshake, and starts the orphan cleanup loop;
 * OnDestroy undoes what Awake did.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace MelteRo;

[BepInPlugin(Guid, "MelteRo", Version)]
[BepInDependency("server_devcommands", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class LocationGeneratorPlugin : BaseUnityPlugin
{
    internal const string Guid = "MelteRo.LocationGenerator";
    internal const string Version = "1.0.0";
    internal static ManualLogSource Log;
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        DevcommandsCompatibility.Install(_harmony);
        Handshake.Initialize();
        StartCoroutine(StructureNetwork.CleanupOrphans());
    }

    private void OnDestroy()
    {
        Handshake.Dispose();
        _harmony?.UnpatchAll(_harmony.Id);
    }
}
