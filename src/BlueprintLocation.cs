/*
 * Fills a location container with objects built from a blueprint. Populate parses the file with
 * location-only prefabs kept and looks up each prefab. It rejects pieces whose prefab is missing,
 * whose networking or saved data cannot be restored, or whose transform is not finite, and
 * instantiates the rest as children of the container. Networked children get a BlueprintSpawn
 * marker carrying the piece's encoded data and scale flag. When such an object is later created in
 * the world, the patch on ZNetView.Awake copies these into the new ZDO, and on later loads it
 * restores the saved scale.
 */
using System;
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace MelteRo;

internal static class BlueprintLocation
{
    private enum Failure
    {
        Empty,
        MissingPrefab,
        InvalidNetwork,
        InvalidTransform
    }

    /// <summary>
    /// Every failure becomes an InvalidDataException; context is the prefab name, or the blueprint
    /// path for Empty.
    /// </summary>
    private static Exception Error(Failure failure, string context)
    {
        string message;
        switch (failure)
        {
            case Failure.Empty:
                message = "The blueprint contains no placeable pieces.";
                break;
            case Failure.MissingPrefab:
                message = "Missing prefab '" + context + "'. Install the mod that provides it before registering the location.";
                break;
            case Failure.InvalidNetwork:
                message = "Prefab '" + context + "' has unsupported network components or saved data.";
                break;
            default:
                message = "Prefab '" + context + "' has an invalid position, rotation, or scale.";
                break;
        }
        return new InvalidDataException(message);
    }

    /// <summary>
    /// offset raises every piece by that many units along local y. Pieces are checked one at a time
    /// as they are created, so an exception leaves the earlier children already in the container.
    /// </summary>
    internal static void Populate(GameObject container, string path, float offset)
    {
        var pieces = Blueprints.Parse(path, true);
        int created = 0;
        foreach (Blueprints.BlueprintPiece piece in pieces)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(piece.Prefab);
            if (prefab == null) throw Error(Failure.MissingPrefab, piece.Prefab);
            // Location generation is not a terrain editor. A blueprint is
            // applied as pieces; its terrain operations are ignored here.
            if (prefab.GetComponentInChildren<TerrainModifier>(true) != null ||
                prefab.GetComponentInChildren<TerrainOp>(true) != null) continue;
            var netViews = prefab.GetComponentsInChildren<ZNetView>(true);
            bool hasRootNetView = prefab.GetComponent<ZNetView>() != null;
            // Two cases are allowed: exactly one ZNetView, on the root and registered with
            // ZNetScene, or no ZNetView anywhere. A nested view, or saved data on a piece with no
            // root view, gives the data nowhere to be restored.
            if (netViews.Length != (hasRootNetView ? 1 : 0) ||
                (hasRootNetView && (ZNetScene.instance == null ||
                 ZNetScene.instance.GetPrefab(prefab.name) == null)) ||
                (!hasRootNetView && piece.Data.HasFields))
                throw Error(Failure.InvalidNetwork, piece.Prefab);
            // The rotation must also have a squared length of at least 0.000001, since a zero
            // quaternion gives no usable rotation.
            if (!Finite(piece.Position) || !Finite(piece.Scale) ||
                !Finite(new Vector3(piece.Rotation.x, piece.Rotation.y, piece.Rotation.z)) ||
                float.IsNaN(piece.Rotation.w) || float.IsInfinity(piece.Rotation.w) ||
                Quaternion.Dot(piece.Rotation, piece.Rotation) < 0.000001f)
                throw Error(Failure.InvalidTransform, piece.Prefab);
            // Passing false for worldPositionStays makes the piece's transform local to the
            // container.
            GameObject child = UnityEngine.Object.Instantiate(prefab, container.transform, false);
            // Drops the "(Clone)" suffix that Unity adds, so the child carries the prefab name.
            child.name = prefab.name;
            child.transform.localPosition = piece.Position + Vector3.up * offset;
            child.transform.localRotation = piece.Rotation;
            child.transform.localScale = piece.Scale;
            // These components are removed immediately, before activation, so they never run on
            // these children.
            foreach (var snap in child.GetComponentsInChildren<SnapToGround>(true))
                UnityEngine.Object.DestroyImmediate(snap);
            if (hasRootNetView)
            {
                child.GetComponent<ZNetView>().m_persistent = true;
                var marker = child.AddComponent<BlueprintSpawn>();
                marker.Encoded = piece.EncodedData;
                // Scale is only saved to the ZDO when it differs from the prefab's own, so
                // unscaled pieces add no field.
                marker.SaveScale = piece.Scale != prefab.transform.localScale;
            }
            child.SetActive(true);
            created++;
        }
        // A blueprint whose pieces were all skipped as terrain operations also ends here.
        if (created == 0) throw Error(Failure.Empty, path);
    }

    private static bool Finite(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }
}

internal sealed class BlueprintSpawn : MonoBehaviour
{
    [SerializeField]
    internal string Encoded;
    [SerializeField]
    internal bool SaveScale;
    /// <summary>
    /// This key stores scale when the view does not sync its initial scale.
    /// </summary>
    private static readonly int ScaleKey =
        StringExtensionMethods.GetStableHashCode("belbevan.location.scale");

    [HarmonyLib.HarmonyPatch(typeof(ZNetView), "Awake")]
    private static class SpawnData
    {
        /// <summary>
        /// __state records whether Awake began with an existing ZDO. If it did, a stored scale is
        /// applied before Awake runs: from the game's scale key when StructureNetwork.IsManaged
        /// accepts the ZDO and holds one, otherwise from ScaleKey.
        /// </summary>
        private static void Prefix(ZNetView __instance, out bool __state)
        {
            ZDO zdo = ZNetView.m_initZDO;
            __state = zdo != null;
            if (zdo == null) return;
            Vector3 scale;
            if ((StructureNetwork.IsManaged(zdo, null) &&
                 zdo.GetVec3(ZDOVars.s_scaleHash, out scale)) ||
                zdo.GetVec3(ScaleKey, out scale))
                __instance.transform.localScale = scale;
        }

        private static void Postfix(ZNetView __instance, bool __state)
        {
            // Only objects that had no existing ZDO are seeded, and only by their owner, so saved
            // values are written once and loaded objects keep their own data.
            if (__state) return;
            var mark = __instance.GetComponent<BlueprintSpawn>();
            if (mark == null) return;
            ZDO zdo = __instance.GetZDO();
            if (zdo == null || !zdo.IsOwner()) return;
            if (!string.IsNullOrEmpty(mark.Encoded))
                BlueprintData.Read(mark.Encoded).Apply(zdo);
            if (mark.SaveScale)
            {
                Vector3 scale = __instance.transform.localScale;
                // The scale is written under the same key that Prefix reads back on the next load.
                zdo.Set(__instance.m_syncInitialScale ? ZDOVars.s_scaleHash : ScaleKey, scale);
            }
        }
    }
}
