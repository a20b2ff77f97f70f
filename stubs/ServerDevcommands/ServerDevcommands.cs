/*
 * Stand-in for the Server Devcommands mod: a plugin registered as server_devcommands whose assembly
 * holds Common.ServerIds.IsValid(ZoneSystem.ZoneLocation), the check its location autocomplete uses.
 */
using System.Runtime.CompilerServices;
using BepInEx;

namespace ServerDevcommands
{
    [BepInPlugin("server_devcommands", "Server Devcommands", "1.0.0")]
    public sealed class ServerDevcommandsPlugin : BaseUnityPlugin { }
}

namespace Common
{
    public static class ServerIds
    {
        /// <summary>A location can be offered when it is enabled and has a name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValid(ZoneSystem.ZoneLocation location) => location.m_enable && !string.IsNullOrEmpty(location.m_prefabName);
    }
}
