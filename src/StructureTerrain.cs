/*
 * Restores saved terrain height and paint around a structure once per blueprint state. Start finds
 * the networked parent and calls Restore every 5 seconds until it reports done. Only the owner
 * applies terrain, and a stamp stored on the parent's ZDO tells later runs it is already done.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace MelteRo
{
    internal sealed class StructureTerrain : MonoBehaviour
    {
        private const string TerrainKey = "belbevan.location.structureTerrain";
        internal string Path;
        internal Vector3 CenterOffset;
        internal bool ApplyHeight;
        internal bool ApplyPaint;
        private string _stamp;
        private BlueprintTerrain _snapshot;
        private bool _read;

        private IEnumerator Start()
        {
            var owner = GetComponentInParent<ZNetView>();
            if (owner == null)
            {
                LocationGeneratorPlugin.Log.LogWarning(
                    "Structure terrain restoration requires a networked parent.");
                yield break;
            }
            var delay = new WaitForSeconds(5f);
            while (!Restore(owner)) { yield return delay; }
            _snapshot = null;
        }

        private bool Restore(ZNetView owner)
        {
            // A destroyed owner ends the retries.
            if (owner == null) { return true; }
            if (!owner.IsValid()) { return false; }
            try
            {
                // Built once from the blueprint file hash, the flags, the horizontal centre offset
                // and, only when height is applied, the holder's vertical offset, so changing any
                // of these triggers a new restore.
                if (_stamp == null)
                {
                    _stamp = Convert.ToBase64String(Blueprints.Hash(Path))
                        + FormattableString.Invariant(
                            $":{ApplyHeight}:{ApplyPaint}:{CenterOffset.x:R}:{CenterOffset.z:R}:{(ApplyHeight ? transform.localPosition.y : 0f):R}");
                }
                var zdo = owner.GetZDO();
                if (zdo.GetString(TerrainKey) == _stamp) { return true; }
                if (!owner.IsOwner()) { return false; }
                // The snapshot is read once and reused across retries, then released by Start.
                if (!_read)
                {
                    _snapshot = BlueprintTerrain.Read(Path, ApplyHeight, ApplyPaint);
                    _read = true;
                }
                // Only yaw is used, and the centre offset is rotated with it before being
                // subtracted, so the blueprint's centre lands on the holder.
                var rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                var origin = transform.position - rotation * CenterOffset;
                if (!Generator.ApplyBlueprintTerrain(_snapshot, origin, rotation))
                {
                    return false;
                }
                zdo.Set(TerrainKey, _stamp);
                return true;
            }
            catch (Exception exception)
            {
                LocationGeneratorPlugin.Log.LogWarning(
                    $"Could not restore structure terrain from '{System.IO.Path.GetFileName(Path)}': "
                    + exception.GetBaseException().Message);
                // Errors end the retries instead of repeating every 5 seconds, and the stamp stays
                // unwritten.
                return true;
            }
        }
    }
}
