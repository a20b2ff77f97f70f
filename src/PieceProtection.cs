/*
 * Keeps marked pieces intact by skipping the game's wear, damage, removal and destroy methods
 * through Harmony prefixes. A piece counts as protected when its ZDO carries the shared flag, when
 * a registered legacy prefix marks it protected, or when it sits under an object holding this
 * component, which covers local pieces that have no ZDO.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelteRo
{
    /// <summary>Stops protected pieces being damaged or removed.</summary>
    internal sealed class PieceProtection : MonoBehaviour
    {
        private const string Key = "belbevan.location.protected";

        internal static bool IsMarked(ZDO zdo)
        {
            return zdo.GetBool(Key);
        }

        /// <summary>
        /// Writes only as the ZDO owner and only when the value changes; callers take ownership
        /// first when the write has to land.
        /// </summary>
        internal static void Mark(ZDO zdo, bool protect)
        {
            if (zdo != null && zdo.IsOwner() && zdo.GetBool(Key) != protect)
            {
                zdo.Set(Key, protect);
            }
        }

        /// <summary>
        /// Uses the nearest ZNetView above the component, and falls back to an ancestor
        /// PieceProtection component when there is no view or ZDO.
        /// </summary>
        private static bool Protected(Component component)
        {
            var network = component.GetComponentInParent<ZNetView>();
            var zdo = network != null ? network.GetZDO() : null;
            return zdo != null && (zdo.GetBool(Key) || StructureNetwork.LegacyProtected(zdo))
                || component.GetComponentInParent<PieceProtection>() != null;
        }

        [HarmonyPatch]
        private static class Wear
        {
            /// <summary>
            /// Every method yielded here gets the shared Prefix; returning false skips the
            /// original, so protected pieces neither wear, take damage, get removed nor get
            /// destroyed.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateWear));
                yield return AccessTools.Method(typeof(WearNTear), nameof(WearNTear.RPC_Damage));
                yield return AccessTools.Method(typeof(WearNTear), nameof(WearNTear.RPC_Remove));
                yield return AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Destroy));
                yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.RPC_Damage));
                yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Destroy));
            }
            private static bool Prefix(Component __instance) { return !Protected(__instance); }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
        private static class DirectDamage
        {
            /// <summary>
            /// ApplyDamage returns a bool, so the skipped call reports false, as if no damage was
            /// applied.
            /// </summary>
            private static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (!Protected(__instance)) { return true; }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static class Removal
        {
            private static bool Prefix(Piece __instance, ref bool __result)
            {
                if (!Protected(__instance)) { return true; }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetHealthVisual))]
        private static class Visual
        {
            /// <summary>
            /// Passes full health to the visual update, so a protected piece is drawn as undamaged.
            /// </summary>
            private static void Prefix(WearNTear __instance, ref float health)
            {
                if (Protected(__instance)) { health = 1f; }
            }
        }
    }
}
