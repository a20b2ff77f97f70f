/*
 * When the plugin registered as server_devcommands is loaded, patches its static
 * ServerIds.IsValid(ZoneLocation) method, found by reflection, so that locations without a valid
 * prefab reference are reported as invalid. If the method is missing or has a different shape,
 * only a warning is logged.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace MelteRo;

internal static class DevcommandsCompatibility
{
    internal static void Install(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue("server_devcommands", out PluginInfo plugin)) return;
        Type ids = plugin.Instance?.GetType().Assembly.GetType("Common.ServerIds");
        MethodInfo validate = ids == null ? null : AccessTools.Method(ids, "IsValid", new[] { typeof(ZoneSystem.ZoneLocation) });
        if (validate == null || !validate.IsStatic || validate.ReturnType != typeof(bool))
        {
            LocationGeneratorPlugin.Log.LogWarning("Could not enable location autocomplete compatibility with this version of Server Devcommands.");
            return;
        }
        harmony.Patch(validate, prefix: new HarmonyMethod(typeof(DevcommandsCompatibility), nameof(ValidateLocation)));
    }

    private static bool ValidateLocation(ZoneSystem.ZoneLocation __0, ref bool __result)
    {
        // Returning true runs the original check; returning false skips it and leaves the false
        // result set here.
        if (__0 != null && __0.m_prefab.IsValid) return true;
        __result = false;
        return false;
    }
}
