/*
 * Stand-in for the game's own start-up and shut-down, shared by the example and the tests: the game's
 * systems as a server (with a world UID and a natural height function) or as a client, and a stop that
 * saves the world in memory and unloads the scene.
 */
using System;
using UnityEngine;

public static class GameHost
{
    private static long s_sessions;

    /// <summary>Starts the server's systems; the world itself loads with ZNet.instance.ServerLoadWorld().</summary>
    public static ZNet Start(long worldUid, Func<float, float, float> height)
    {
        ZNet.m_loadError = false;
        ZNet.m_externalError = ZNet.ConnectionStatus.None;
        ZDOMan.instance = new ZDOMan(++s_sessions);
        WorldGenerator.instance = new WorldGenerator(height);
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        ZNet net = main.AddComponent<ZNet>();
        net.m_worldUid = worldUid;
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ClutterSystem>();
        main.SetActive(true);
        return net;
    }

    /// <summary>A client's ZNet in the same process; connect it with Connect(server).</summary>
    public static ZNet StartClient()
    {
        GameObject client = new GameObject("_Client");
        client.SetActive(false);
        ZNet net = client.AddComponent<ZNet>();
        net.m_isServer = false;
        client.SetActive(true);
        return net;
    }

    public static void Stop()
    {
        if (ZNet.World != null && ZNet.instance != null) ZNet.instance.SaveWorld();
        Simulation.UnloadScene();
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
    }
}
