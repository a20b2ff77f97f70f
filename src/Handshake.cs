/*
 * Exchanges a version packet over a custom RPC on every connection and blocks peer info from peers
 * that did not send a matching one. Each side registers the RPC when a connection opens and sends
 * its packet just before its peer info, with the server adding its terrain data. Receive marks the
 * sender verified only if version, protocol and packet layout all match, and the RPC_PeerInfo
 * prefix then refuses unverified peers. Once Initialize has run, terrain changes are resent to
 * verified peers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace MelteRo;

internal static class Handshake
{
    private const string Rpc = "MelteRo_Build";
    private const int Protocol = 3;
    private const string Version = LocationGeneratorPlugin.Version;

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class Register
    {
        private static void Prefix(ZNetPeer peer)
        {
            // A reused ZRpc must verify again.
            Verified.Remove(peer.m_rpc);
            peer.m_rpc.Register<ZPackage>(Rpc, Receive);
        }
    }

    private static readonly HashSet<ZRpc> Verified = new HashSet<ZRpc>();

    internal static void Initialize()
    {
        // Each Initialize needs a matching Dispose, or Broadcast runs once per subscription.
        Generator.TerrainChanged += Broadcast;
    }

    internal static void Dispose()
    {
        Generator.TerrainChanged -= Broadcast;
    }

    private static void Broadcast()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // ToArray iterates over a copy, so the peer list can change while packets are sent.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
        {
            if (peer.IsReady() && Verified.Contains(peer.m_rpc))
                SendPacket(peer.m_rpc, true);
        }
    }

    [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
    private static class Send
    {
        /// <summary>
        /// This runs before ZNet's own peer info is sent, so the packet reaches the other side
        /// first.
        /// </summary>
        private static void Prefix(ZNet __instance, ZRpc rpc) =>
            SendPacket(rpc, __instance.IsServer());
    }

    private static void SendPacket(ZRpc rpc, bool server)
    {
        try
        {
            ZPackage packet = new ZPackage();
            packet.Write(Version);
            packet.Write(Protocol);
            if (server) Generator.WriteTerrain(packet);
            rpc.Invoke(Rpc, packet);
        }
        catch (Exception ex)
        {
            LocationGeneratorPlugin.Log.LogError($"Could not send Location Generator connection data: {ex.Message}");
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class Reset
    {
        private static void Prefix() => Verified.Clear();
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    private static class Disconnect
    {
        private static void Prefix(ZNetPeer peer) => Verified.Remove(peer.m_rpc);
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class Check
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            // Priority.First makes this check run before other patches' prefixes.
            if (Verified.Contains(rpc)) return true;
            LocationGeneratorPlugin.Log.LogWarning("Cannot connect: install matching Location Generator versions on the server and client.");
            if (__instance.IsServer())
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            else
                ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
            // Returning false stops the original, so the peer info is not processed.
            return false;
        }
    }

    private static void Receive(ZRpc rpc, ZPackage packet)
    {
        // Clearing first means a failed or mismatched later packet revokes an earlier
        // verification.
        Verified.Remove(rpc);
        try
        {
            // Packets over this size are refused before any field is read.
            if (packet.Size() > 2097152)
                throw new InvalidDataException("Oversized version handshake");
            string version = packet.ReadString();
            if (!string.Equals(version, Version, StringComparison.Ordinal))
            {
                // A remote version longer than 64 characters is not written to the log.
                LocationGeneratorPlugin.Log.LogWarning(
                    $"Cannot connect: Location Generator versions do not match " +
                    $"(local {Version}, remote {(version.Length <= 64 ? version : "invalid version")}).");
                return;
            }
            if (packet.ReadInt() != Protocol)
                throw new InvalidDataException("Incompatible location terrain protocol");
            if (!ZNet.instance.IsServer())
                Generator.ReadTerrain(packet);
            // Every byte must be consumed, so trailing data fails verification.
            if (packet.GetPos() != packet.Size())
                throw new InvalidDataException("Unexpected version handshake data");
            Verified.Add(rpc);
        }
        catch (Exception ex)
        {
            LocationGeneratorPlugin.Log.LogWarning($"Could not verify Location Generator connection: {ex.Message}");
        }
    }
}
