using System;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MoreMonsters.Example;

/// What the loader and the game do around the plug-in, and no more.
public static class Game
{
    /// like BepInEx's loader: the plug-in with its log and its config in that folder, then Load().
    public static void LoadPlugin(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        new Plugin().Load();
    }

    /// like the game at start-up: the shaders it draws with, the network, a prefab for each enemy type, the spawner and this player.
    public static (NetworkManager Network, EnemySpawner Spawner, GameplayPlayer Player) Setup()
    {
        foreach (var name in new[] { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "Sprites/Default" }) new Shader(name);
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var spawner = new GameObject("EnemySpawner").AddComponent<EnemySpawner>();
        foreach (var type in Enum.GetValues<EnemyType>())
        {
            var prefab = Prefab(type);
            nm.AddNetworkPrefab(prefab.gameObject);
            spawner.enemyTypeToPrefab[type] = prefab;
        }
        var player = new GameObject("Player").AddComponent<GameplayPlayer>();
        player.IsOwner = true;
        return (nm, spawner, player);
    }

    static NetworkObject Prefab(EnemyType type)
    {
        var go = new GameObject(type.ToString());
        go.SetActive(false);
        var no = go.AddComponent<NetworkObject>();
        var enemy = go.AddComponent<Enemy>();
        enemy.EnemyType = type;
        go.AddComponent<EnemyHealthContainer>();
        go.AddComponent<NavMeshEnemyNavigator>();
        go.AddComponent<NavMeshAgent>();
        var visuals = new GameObject("Visuals");
        visuals.transform.SetParent(go.transform, false);
        if (type == EnemyType.FlyingManta) visuals.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        visuals.AddComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
        enemy.visualsRoot = visuals.transform;
        return no;
    }
}
