/*
 * Turns a parsed blueprint into a live structure under a networked parent and provides the public
 * entry points. Update resolves each piece's prefab. Single-view networked prefabs become
 * StructureParts that StructureNetwork replicates, and view-less prefabs are instantiated locally
 * under a new holder. The holder gets a StructureNetwork with a stamp from Stamp and, when terrain
 * options are on, a StructureTerrain; it replaces the previous holder only after everything has
 * succeeded. The remaining methods forward registration calls, test whether a component belongs to
 * a managed structure and log each distinct warning once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MelteRo
{
    /// <summary>
    /// One networked piece, with position, rotation and scale already combined with the holder's
    /// and parent's transforms.
    /// </summary>
    internal sealed class StructurePart
    {
        internal GameObject Prefab;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
        internal string Record;
        internal BlueprintData Data;
    }

    public static class Structures
    {
        private static readonly HashSet<string> Warnings = new HashSet<string>();

        /// <summary>
        /// On success returns true and swaps current for the new holder. On any failure the holder
        /// is destroyed, a warning is logged and current is left as it was.
        /// </summary>
        public static bool Update(
            ref GameObject current,
            Transform parent,
            LocationOptions config,
            IEnumerable<Blueprints.BlueprintPiece> pieces = null,
            Func<string, bool> skip = null,
            Vector3 centerOffset = default(Vector3))
        {
            var owner = parent.GetComponent<ZNetView>();
            if (owner == null || !owner.IsValid() || ZNetScene.instance == null) { return false; }

            GameObject replacement = null;
            try
            {
                if ((config.TerrainHeight || config.TerrainPaint)
                    && string.IsNullOrWhiteSpace(config.BlueprintPath))
                {
                    throw new ArgumentException("A blueprint path is required for terrain restoration.");
                }
                pieces = pieces ?? Blueprints.Parse(config.BlueprintPath);
                replacement = new GameObject("LocationStructure");
                // Kept inactive while being filled, so instantiated pieces and added components
                // don't start before their fields are set.
                replacement.SetActive(false);
                replacement.transform.SetParent(parent, worldPositionStays: false);
                replacement.transform.localPosition = Vector3.up * config.VerticalOffset;
                if (config.ProtectPieces) { replacement.AddComponent<PieceProtection>(); }

                var network = new List<StructurePart>();
                int pieceCount = 0;
                foreach (var piece in pieces)
                {
                    if (skip?.Invoke(piece.Prefab) == true) { continue; }
                    var prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                    // Falls back to item prefabs when the scene has no prefab by that name.
                    if (prefab == null && ObjectDB.instance != null)
                    {
                        prefab = ObjectDB.instance.GetItemPrefab(piece.Prefab);
                    }
                    if (prefab == null) { throw new InvalidDataException($"Missing prefab '{piece.Prefab}'."); }
                    // Terrain-changing prefabs are skipped and don't count as placed;
                    // StructureTerrain restores terrain instead.
                    if (prefab.GetComponentInChildren<TerrainModifier>(true) != null
                        || prefab.GetComponentInChildren<TerrainOp>(true) != null) { continue; }

                    var views = prefab.GetComponentsInChildren<ZNetView>(true);
                    // A prefab qualifies only with exactly one view, on its root, and with
                    // registration in ZNetScene, so it can be replicated as a single ZDO.
                    if (views.Length == 1 && prefab.GetComponent<ZNetView>() != null
                        && ZNetScene.instance.GetPrefab(prefab.name) != null)
                    {
                        // Stored in world space because the ZDOs are not children of the holder;
                        // scale multiplies the parent's lossy scale component by component.
                        network.Add(new StructurePart {
                            Prefab = prefab,
                            Position = replacement.transform.TransformPoint(piece.Position),
                            Rotation = parent.rotation * piece.Rotation,
                            Scale = Vector3.Scale(parent.lossyScale, piece.Scale),
                            Record = piece.Record,
                            Data = piece.Data
                        });
                        pieceCount++;
                        continue;
                    }
                    // Nested or non-root views fit neither path, so the whole blueprint is
                    // rejected.
                    if (views.Length != 0)
                    {
                        throw new InvalidDataException(
                            $"Prefab '{piece.Prefab}' has unsupported network views.");
                    }

                    // View-less prefabs are copied locally under the holder, using the blueprint's
                    // local transform.
                    var instance = UnityEngine.Object.Instantiate(prefab, replacement.transform, false);
                    instance.name = piece.Prefab;
                    instance.transform.localPosition = piece.Position;
                    instance.transform.localRotation = piece.Rotation;
                    instance.transform.localScale = piece.Scale;
                    pieceCount++;
                }
                // Reached, for example, when every piece was skipped or changes terrain.
                if (pieceCount == 0) { throw new InvalidDataException("The blueprint contains no placeable pieces."); }
                var synchroniser = replacement.AddComponent<StructureNetwork>();
                synchroniser.Root = owner;
                synchroniser.Parts = network;
                synchroniser.Protect = config.ProtectPieces;
                synchroniser.Key = config.StructureKey;
                synchroniser.Stamp = Stamp(network, config.ProtectPieces, config.StructureKey);
                if (config.TerrainHeight || config.TerrainPaint)
                {
                    var terrain = replacement.AddComponent<StructureTerrain>();
                    terrain.Path = config.BlueprintPath;
                    terrain.CenterOffset = centerOffset;
                    terrain.ApplyHeight = config.TerrainHeight;
                    terrain.ApplyPaint = config.TerrainPaint;
                }
                // The old holder is deactivated before Destroy, which takes effect only at the end
                // of the frame, so the two never show at once.
                replacement.SetActive(true);
                if (current != null) { current.SetActive(false); UnityEngine.Object.Destroy(current); }
                current = replacement;
                return true;
            }
            catch (Exception exception)
            {
                if (replacement != null) { UnityEngine.Object.Destroy(replacement); }
                WarnOnce($"Could not update location from '{Path.GetFileName(config.BlueprintPath)}': "
                         + exception.GetBaseException().Message);
                return false;
            }
        }

        public static void RegisterLegacyPrefix(string prefix, bool protect = false)
        {
            StructureNetwork.RegisterLegacyPrefix(prefix, protect);
        }

        public static void SetContentRecoveryFilter(string structureKey, Func<Type, bool> filter)
        {
            StructureNetwork.SetContentRecoveryFilter(structureKey, filter);
        }

        public static bool IsManaged(Component component)
        {
            return IsManaged(component, null);
        }

        public static bool IsManaged(Component component, string structureKey)
        {
            if (component == null) { return false; }
            // Walks up from the component and accepts either a managed ZDO or a StructureNetwork
            // holder with a matching key; a null key accepts any structure.
            for (var current = component.transform; current != null; current = current.parent)
            {
                var network = current.GetComponent<ZNetView>();
                if (network != null && StructureNetwork.IsManaged(network.GetZDO(), structureKey))
                {
                    return true;
                }
                var synchroniser = current.GetComponent<StructureNetwork>();
                if (synchroniser != null
                    && (structureKey == null || synchroniser.Key == structureKey))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hashes protection, recovery-filter presence, scope and each part's prefab, record and
        /// round-trip transform, so any change to these gives a new stamp and makes
        /// StructureNetwork reconcile again. Example: protected parts under key 'k' start the text
        /// as '1|scope:k', followed by one '|' entry per part.
        /// </summary>
        private static string Stamp(
            List<StructurePart> parts, bool protect, string key)
        {
            var text = new StringBuilder(protect ? "1" : "0");
            if (StructureNetwork.HasContentRecoveryFilter(key))
            {
                text.Append("|recovery:2");
            }
            if (!string.IsNullOrEmpty(key)) { text.Append("|scope:").Append(key); }
            foreach (var part in parts)
            {
                var p = part.Position;
                var r = part.Rotation;
                var s = part.Scale;
                text.Append(FormattableString.Invariant(
                    $"|{part.Prefab.name}:{part.Record}:{p.x:R},{p.y:R},{p.z:R}:{r.x:R},{r.y:R},{r.z:R},{r.w:R}:{s.x:R},{s.y:R},{s.z:R}"));
            }
            // Keeps the stored stamp a fixed length however many parts there are; it is only
            // compared for equality.
            using (var algorithm = SHA256.Create())
            {
                return Convert.ToBase64String(
                    algorithm.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }
        internal static void WarnOnce(string message)
        {
            // Messages include the exception text, so different errors for the same blueprint are
            // each logged once.
            if (Warnings.Add(message)) { LocationGeneratorPlugin.Log.LogWarning(message); }
        }
    }
}
