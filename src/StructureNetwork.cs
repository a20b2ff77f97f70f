/*
 * Keeps the networked pieces of a placed blueprint in step with its desired part list. Each
 * structure has a root ZDO with an identity string, and every piece ZDO points back to it through
 * the parent key and carries its record, scope and protection flag. The Start coroutine runs only
 * for the root's owner and calls Reconcile, which matches existing children to desired parts,
 * retires the rest and creates what is missing. It then writes the stamp so later runs stop early.
 * Retiring drops stored items before destroying a piece, Harmony patches hide retired pieces and
 * retire children whose root is destroyed, and pieces tagged by registered legacy prefixes are
 * adopted into the current keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MelteRo
{
    /// <summary>
    /// Replicates whole blueprint structures as ordinary ZDO pieces.
    /// </summary>
    internal sealed class StructureNetwork : MonoBehaviour
    {
        private const string ParentKey = "belbevan.location.parent";
        private const string IdentityKey = "belbevan.location.identity";
        private const string RecordKey = "belbevan.location.record";
        private const string AppliedKey = "belbevan.location.applied";
        private const string RetiredKey = "belbevan.location.retired";
        private const string OrphanKey = "belbevan.location.orphan";
        private const string ScopeKey = "belbevan.location.scope";

        /// <summary>
        /// Maps each registered legacy key prefix to whether pieces under it count as protected.
        /// </summary>
        private static readonly Dictionary<string, bool> LegacyPrefixes =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Per structure key, a predicate choosing which Storage types have their contents dropped
        /// on retirement; keys without an entry recover from all of them.
        /// </summary>
        private static readonly Dictionary<string, Func<Type, bool>> ContentRecoveryFilters =
            new Dictionary<string, Func<Type, bool>>(StringComparer.Ordinal);
        private static readonly Type[] Storage =
        {
            typeof(Container), typeof(ItemStand), typeof(ArmorStand),
            typeof(Smelter), typeof(CookingStation), typeof(Fermenter)
        };

        /// <summary>
        /// Set by Structures.Update while the holder is still inactive, so Start sees them filled;
        /// Root is the networked parent whose ZDO holds the identity and the applied stamp.
        /// </summary>
        internal ZNetView Root;
        internal List<StructurePart> Parts;
        internal string Stamp;
        internal bool Protect;
        internal string Key;

        /// <summary>
        /// Passing a null filter removes the entry, so that structure goes back to recovering every
        /// Storage type.
        /// </summary>
        internal static void SetContentRecoveryFilter(string key, Func<Type, bool> filter)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("A structure key is required.", nameof(key));
            }
            if (filter == null)
            {
                ContentRecoveryFilters.Remove(key);
            }
            else
            {
                ContentRecoveryFilters[key] = filter;
            }
        }

        internal static bool HasContentRecoveryFilter(string key)
        {
            return !string.IsNullOrEmpty(key) && ContentRecoveryFilters.ContainsKey(key);
        }

        internal static void RegisterLegacyPrefix(string prefix, bool protect)
        {
            if (!string.IsNullOrEmpty(prefix))
            {
                LegacyPrefixes[prefix] = protect;
            }
        }

        /// <summary>
        /// Returns the first registered prefix whose parent string is set on the ZDO, or null when
        /// none applies.
        /// </summary>
        private static string LegacyScope(ZDO zdo)
        {
            return LegacyPrefixes.Keys.FirstOrDefault(
                prefix => !string.IsNullOrEmpty(zdo.GetString(prefix + "_parent")));
        }

        /// <summary>
        /// A ZDO with the current parent key is judged by its scope: a null key accepts any
        /// structure, and a different non-empty scope rejects it outright. Only pieces with an
        /// empty scope, or with no parent key, fall back to legacy prefixes. Example: a piece
        /// scoped 'a' asked about 'b' returns false without any legacy check.
        /// </summary>
        internal static bool IsManaged(ZDO zdo, string key = null)
        {
            if (zdo == null) { return false; }
            if (!string.IsNullOrEmpty(zdo.GetString(ParentKey)))
            {
                var scope = zdo.GetString(ScopeKey);
                if (key == null || scope == key) { return true; }
                if (!string.IsNullOrEmpty(scope)) { return false; }
            }
            var legacy = LegacyScope(zdo);
            return legacy != null && (key == null || legacy == key);
        }

        /// <summary>
        /// Legacy protection applies only to pieces that have not been adopted; once a parent key
        /// is set, only the current flag counts.
        /// </summary>
        internal static bool LegacyProtected(ZDO zdo)
        {
            if (zdo == null || !string.IsNullOrEmpty(zdo.GetString(ParentKey))) { return false; }
            var legacy = LegacyScope(zdo);
            return legacy != null && LegacyPrefixes[legacy];
        }

        /// <summary>
        /// Waits 2 seconds, then retries every 5 seconds until the root shows the current stamp or
        /// this owner reconciles successfully. A thrown or unfinished Reconcile just waits for the
        /// next round, and the loop ends when Root is destroyed.
        /// </summary>
        private IEnumerator Start()
        {
            yield return new WaitForSeconds(2f);
            var delay = new WaitForSeconds(5f);
            while (Root != null)
            {
                if (Root.IsValid()
                    && ZDOMan.instance != null
                    && ZNetScene.instance != null)
                {
                    var zdo = Root.GetZDO();
                    if (zdo.GetString(AppliedKey) == Stamp) { yield break; }
                    if (Root.IsOwner())
                    {
                        bool applied = false;
                        try
                        {
                            applied = Reconcile(zdo, Parts, Stamp, Protect, Key);
                        }
                        catch (Exception exception)
                        {
                            Structures.WarnOnce(
                                "Could not update networked location pieces: "
                                + exception.GetBaseException().Message);
                        }
                        if (applied) { yield break; }
                    }
                }
                yield return delay;
            }
        }

        /// <summary>
        /// Starts from the game's index of ZDOs holding a string under the parent key, then keeps
        /// those that point at this identity.
        /// </summary>
        private static List<ZDO> Children(string identity)
        {
            return ZDOExtraData.GetAllZDOIDsWithHash(
                    ZDOExtraData.Type.String, ParentKey.GetStableHashCode())
                .Select(ZDOMan.instance.GetZDO)
                .Where(zdo => zdo != null && zdo.GetString(ParentKey) == identity)
                .ToList();
        }

        private static bool Reconcile(
            ZDO root, List<StructurePart> desired, string stamp, bool protect, string key)
        {
            // A registered legacy key lets the root reuse its old function id as its identity, so
            // adopted pieces keep pointing at the same root.
            string legacyIdentity = !string.IsNullOrEmpty(key)
                && LegacyPrefixes.ContainsKey(key)
                ? root.GetString(key + "_function_id")
                : "";
            string identity = root.GetString(IdentityKey);
            if (string.IsNullOrEmpty(identity))
            {
                identity = string.IsNullOrEmpty(legacyIdentity)
                    ? Guid.NewGuid().ToString("N")
                    : legacyIdentity;
                root.Set(IdentityKey, identity);
            }
            PieceProtection.Mark(root, protect);
            // Adoption runs before Children, so adopted pieces take part in this round's matching.
            if (!string.IsNullOrEmpty(legacyIdentity))
            {
                AdoptLegacy(key, legacyIdentity, identity, protect);
            }

            var current = Children(identity);
            // Retired children are left out of matching but stay in current, so the loop below
            // destroys them.
            var existing = current.Where(child => !child.GetBool(RetiredKey))
                .ToLookup(child => child.GetString(RecordKey));
            // Each child can satisfy only one desired part, so two identical parts need two
            // matching children.
            var keep = new HashSet<ZDO>();
            var missing = new List<StructurePart>();
            foreach (var part in desired)
            {
                int hash = part.Prefab.name.GetStableHashCode();
                // A match needs the same record and prefab, positions under 0.1 units apart,
                // rotations under 0.2 degrees apart and scale vectors within 0.01 of each other.
                var match = existing[part.Record ?? ""].FirstOrDefault(child =>
                    !keep.Contains(child)
                    && child.GetPrefab() == hash
                    && (child.GetPosition() - part.Position).sqrMagnitude < 0.01f
                    && Quaternion.Angle(child.GetRotation(), part.Rotation) < 0.2f
                    && (child.GetVec3(ZDOVars.s_scaleHash, Vector3.one) - part.Scale)
                        .sqrMagnitude < 0.0001f);
                if (match == null) { missing.Add(part); } else { keep.Add(match); }
            }

            // Unmatched children are retired first. If one must wait, the method stops before
            // creating anything and leaves the stamp unwritten, so Start tries again.
            foreach (var child in current.Where(child => !keep.Contains(child)))
            {
                if (!Retire(child)) { return false; }
            }
            foreach (var child in keep)
            {
                // Kept children need ownership only when their scope or protection differs,
                // because Mark writes nothing unless this client owns the ZDO.
                bool retarget = child.GetString(ScopeKey) != (key ?? "");
                if (PieceProtection.IsMarked(child) != protect || retarget)
                {
                    if (!child.IsOwner()) { child.SetOwner(ZDOMan.GetSessionID()); }
                    if (retarget) { child.Set(ScopeKey, key ?? ""); }
                    PieceProtection.Mark(child, protect);
                }
            }
            foreach (var part in missing)
            {
                int hash = part.Prefab.name.GetStableHashCode();
                var network = part.Prefab.GetComponent<ZNetView>();
                // New pieces are created only as persistent ZDOs here; this method makes no
                // GameObject for them.
                var zdo = ZDOMan.instance.CreateNewZDO(part.Position, hash);
                try
                {
                    zdo.Persistent = true;
                    zdo.SetType(network.m_type);
                    zdo.SetDistant(network.m_distant);
                    zdo.SetPrefab(hash);
                    zdo.SetRotation(part.Rotation);
                    // Blueprint data is applied before scale and the structure keys, so those keys
                    // overwrite any values the data sets for them.
                    part.Data?.Apply(zdo);
                    zdo.Set(ZDOVars.s_scaleHash, part.Scale);
                    zdo.Set(ParentKey, identity);
                    zdo.Set(RecordKey, part.Record ?? "");
                    if (!string.IsNullOrEmpty(key)) { zdo.Set(ScopeKey, key); }
                    PieceProtection.Mark(zdo, protect);
                }
                catch
                {
                    // A half-built ZDO is destroyed before rethrowing, so a failed part leaves no
                    // stray piece; Start logs the error and retries.
                    ZDOMan.instance.DestroyZDO(zdo);
                    throw;
                }
            }
            // Written last, so the stamp only records a round in which every retirement and
            // creation completed.
            root.Set(AppliedKey, stamp);
            return true;
        }

        private static void AdoptLegacy(
            string key, string legacyIdentity, string identity, bool protect)
        {
            string parent = key + "_parent";
            var legacy = ZDOExtraData.GetAllZDOIDsWithHash(
                    ZDOExtraData.Type.String, parent.GetStableHashCode())
                .Select(ZDOMan.instance.GetZDO)
                .Where(child => child != null && child.GetString(parent) == legacyIdentity)
                .ToList();
            foreach (var child in legacy)
            {
                // Pieces already carrying the current parent key were adopted earlier and are
                // skipped.
                if (!string.IsNullOrEmpty(child.GetString(ParentKey))) { continue; }
                if (!child.IsOwner()) { child.SetOwner(ZDOMan.GetSessionID()); }
                string record = child.GetString(key + "_blueprint_record");
                // Only the part of the legacy record before ':y=' is kept.
                int separator = record.IndexOf(":y=", StringComparison.Ordinal);
                if (separator >= 0) { record = record.Substring(0, separator); }
                child.Set(RecordKey, record);
                child.Set(RetiredKey,
                    child.GetBool(key + "_function_retired"));
                child.Set(ScopeKey, key);
                // Protection and the other keys are set before the parent key, because
                // LegacyProtected stops counting a piece once its parent key is set.
                PieceProtection.Mark(child, protect);
                child.Set(ParentKey, identity);
            }
        }

        /// <summary>
        /// Returns false when the piece must wait: its prefab is unknown, it holds storage but
        /// isn't loaded, or one of its containers is in use. Once the retired flag is set, later
        /// calls skip content recovery and go straight to destruction.
        /// </summary>
        private static bool Retire(ZDO child)
        {
            var instance = ZNetScene.instance.FindInstance(child.m_uid);
            var prefab = ZNetScene.instance.GetPrefab(child.GetPrefab());
            if (!child.GetBool(RetiredKey))
            {
                if (prefab == null) { return false; }
                var scope = child.GetString(ScopeKey);
                if (string.IsNullOrEmpty(scope)) { scope = LegacyScope(child); }
                var recover = HasContentRecoveryFilter(scope)
                    ? Storage.Where(ContentRecoveryFilters[scope]).ToArray()
                    : Storage;
                // Storage is detected on the prefab, so any piece whose prefab has recoverable
                // storage needs a loaded instance before it can be retired.
                bool storage = recover.Any(
                    type => prefab.GetComponentInChildren(type, true) != null);
                if (storage && instance == null) { return false; }
                if (recover.Contains(typeof(Container)) && instance != null
                    && instance.GetComponentsInChildren<Container>(true).Any(
                        container => container.IsInUse()))
                {
                    return false;
                }
                if (!child.IsOwner()) { child.SetOwner(ZDOMan.GetSessionID()); }
                // Items are dropped before the retired flag is set, so a throw here leaves the
                // piece unretired and it is tried again later.
                if (storage) { RecoverContents(instance, recover); }
                child.Set(RetiredKey, true);
            }

            if (!child.IsOwner()) { child.SetOwner(ZDOMan.GetSessionID()); }
            // A loaded instance is removed through ZNetScene.Destroy; an unloaded piece has only
            // its ZDO destroyed.
            if (instance != null) { ZNetScene.instance.Destroy(instance); }
            else { ZDOMan.instance.DestroyZDO(child); }
            return true;
        }

        private static void RecoverContents(GameObject instance, IEnumerable<Type> recover)
        {
            foreach (var type in recover)
            {
                foreach (var component in instance.GetComponentsInChildren(type, true))
                {
                    // Armor stands drop each slot through DropItem(int); item stands use
                    // DropItem() and every other storage type uses DropAllItems().
                    if (component is ArmorStand stand)
                    {
                        var drop = AccessTools.Method(type, "DropItem", new[] { typeof(int) });
                        for (int slot = 0; slot < stand.m_slots.Count; slot++)
                        {
                            drop.Invoke(stand, new object[] { slot });
                        }
                    }
                    else
                    {
                        string method = component is ItemStand ? "DropItem" : "DropAllItems";
                        AccessTools.Method(type, method, Type.EmptyTypes)
                            .Invoke(component, null);
                    }
                }
            }
        }

        /// <summary>
        /// Every 30 seconds, retries retirement of orphan-flagged pieces this client owns, picking
        /// up those that Cleanup could not retire at once.
        /// </summary>
        internal static IEnumerator CleanupOrphans()
        {
            var delay = new WaitForSeconds(30f);
            while (true)
            {
                if (ZDOMan.instance != null && ZNetScene.instance != null)
                {
                    // ZDO bool values are kept in the int table, so the orphan flag is searched
                    // there.
                    foreach (var id in ZDOExtraData.GetAllZDOIDsWithHash(
                        ZDOExtraData.Type.Int, OrphanKey.GetStableHashCode()))
                    {
                        var zdo = ZDOMan.instance.GetZDO(id);
                        if (zdo != null && zdo.IsOwner() && zdo.GetBool(OrphanKey))
                        {
                            try { Retire(zdo); }
                            catch (Exception exception)
                            {
                                Structures.WarnOnce(
                                    "Could not retire location piece: "
                                    + exception.GetBaseException().Message);
                            }
                        }
                    }
                }
                yield return delay;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        private static class SkipRetired
        {
            /// <summary>
            /// Returning false stops the game creating an object for a retired piece, current or
            /// legacy, while its ZDO waits to be destroyed.
            /// </summary>
            private static bool Prefix(ZDO zdo)
            {
                if (zdo == null) { return true; }
                if (!string.IsNullOrEmpty(zdo.GetString(ParentKey)))
                {
                    return !zdo.GetBool(RetiredKey);
                }
                var legacy = LegacyScope(zdo);
                return legacy == null || !zdo.GetBool(legacy + "_function_retired");
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class Cleanup
        {
            /// <summary>
            /// Runs only on the server. When a root with an identity is destroyed, each child is
            /// taken over, flagged as an orphan and retired; children that must wait keep the flag
            /// for CleanupOrphans.
            /// </summary>
            private static void Prefix(ZDOMan __instance, ZDOID uid)
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()
                    || ZNetScene.instance == null) { return; }
                var root = __instance.GetZDO(uid);
                string identity = root?.GetString(IdentityKey);
                if (string.IsNullOrEmpty(identity)) { return; }
                foreach (var child in Children(identity))
                {
                    child.SetOwner(ZDOMan.GetSessionID());
                    child.Set(OrphanKey, true);
                    try { Retire(child); }
                    catch (Exception exception)
                    {
                        Structures.WarnOnce(
                            "Could not retire location piece: "
                            + exception.GetBaseException().Message);
                    }
                }
            }
        }
    }
}
