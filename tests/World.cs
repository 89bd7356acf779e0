using System;
using System.IO;
using System.Linq;
using System.Threading;
using MoreMonsters.Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreMonsters.Tests;

/// One game for every test: the plug-in loaded once, as the loader does, on a fresh config folder, hosting a run.
internal static class World
{
    internal static readonly string ConfigFile;
    internal static readonly NetworkManager Net;
    internal static readonly EnemySpawner Spawner;
    internal static readonly GameplayPlayer Player;
    static readonly StringWriter log = new();

    static World()
    {
        // A fresh folder means the plug-in starts from no config except the lines written below.
        var folder = Path.Combine(Path.GetTempPath(), "mm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        ConfigFile = Path.Combine(folder, "minetro.MoreMonsters.cfg");
        // edited before the start: one value to use, one out of range
        File.WriteAllText(ConfigFile, "[Yeti]\nHealthMultiplier = 7.5\n\n[Tribal]\nFirstWave = 99\n");
        // Console output is captured so tests can count log lines.
        Console.SetOut(TextWriter.Synchronized(log));
        // The plug-in is loaded before the game objects exist.
        Game.LoadPlugin(folder);
        (Net, Spawner, Player) = Game.Setup();
        Spawner.enabled = false;   // the tests make the wave spawns themselves, as its loop does
        Net.Port = 0;
        Net.StartHost();
        // A run exists from the start for tests that don't make their own.
        NewRun(1);
    }

    internal static string Log { get { lock (log) return log.ToString(); } }
    /// <summary>
    /// This counts lines that contain the text, not occurrences.
    /// </summary>
    internal static int Logged(string text) => Log.Split('\n').Count(l => l.Contains(text));

    internal static RunManager NewRun(int wave)
    {
        // Old runs and every spawned object are cleared, so nothing carries over from the previous
        // test.
        foreach (var old in UnityEngine.Object.FindObjectsOfType<RunManager>()) UnityEngine.Object.Destroy(old);
        foreach (var no in Net.SpawnManager.SpawnedObjects.Values.ToList()) no.Despawn();
        var run = new GameObject("RunManager").AddComponent<RunManager>();
        // CurrentWave is stored one below the wave number: NewRun(5) stores 4.
        run.CurrentWave.Value = wave - 1;
        return run;
    }

    /// <summary>
    /// At 0.05 s a frame, 20 frames make one second.
    /// </summary>
    internal static void Frames(int n, float dt = 0.05f) { for (int i = 0; i < n; i++) Engine.Step(dt); }

    // Frames until done, giving the sockets a moment between them.
    internal static bool Until(Func<bool> done, float seconds = 10f)
    {
        // The limit is wall-clock time, and the sleep gives the sockets time between frames.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(5))
        {
            if (done()) return true;
            Engine.Step(0.05f);
        }
        // One last check is made after time runs out.
        return done();
    }

    /// this kind at 100 % from wave 1, every other wave kind at 0 %.
    internal static MonsterDef Only(string name)
    {
        // Only wave kinds are touched, and all are enabled so the chance alone decides.
        foreach (var d in Defs.All.Where(d => d.InWaves))
        {
            d.Enabled.Value = true;
            d.ChanceCfg.Value = d.Name == name ? 100f : 0f;
        }
        return Defs.ByName(name);
    }

    /// what the game's spawner brings next, as its own loop would.
    internal static Enemy WaveSpawn()
    {
        var no = Spawner.SpawnEnemy(Spawner.GetRandomEnemyForWave(), Player.transform.position + new Vector3(6f, 0f, 0f), EnemySpawnRotation.RANDOM);
        return no.GetComponent<Enemy>();
    }

    /// <summary>
    /// Inactive children are included. The first skinned renderer is the figure, or null if there
    /// is none.
    /// </summary>
    internal static SkinnedMeshRenderer Figure(Enemy e) => e.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();

    /// a second player's NetworkManager in this process, with the game's prefabs.
    internal static NetworkManager OtherPlayer()
    {
        var nm = new GameObject("OtherPlayer").AddComponent<NetworkManager>();
        // The prefabs must be registered, or this manager could not spawn the game's enemies.
        foreach (var p in Spawner.enemyTypeToPrefab.Values) nm.AddNetworkPrefab(p.gameObject);
        return nm;
    }

    /// this player leaves its own game and joins one that the test hosts.
    internal static NetworkManager JoinOtherHost()
    {
        var host = OtherPlayer();
        host.Port = 0;
        host.StartHost();
        // The own host is shut down first, and one frame passes before joining on the other host's
        // port.
        Net.Shutdown();
        Frames(1);
        Net.Port = host.Port;
        Assert.True(Net.StartClient());
        return host;
    }

    internal static void BackToHosting(NetworkManager host)
    {
        host.Shutdown();
        // Hosting again only after the client stops listening.
        Assert.True(Until(() => !Net.IsListening));
        Frames(2);
        UnityEngine.Object.Destroy(host.gameObject);
        Net.Port = 0;
        Net.StartHost();
    }

    internal static void Send(NetworkManager nm, string name, string text)
    {
        // Two bytes per char plus room for the length prefix.
        using var w = new FastBufferWriter(text.Length * 2 + 64, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(text);
        nm.CustomMessagingManager.SendNamedMessageToAll(name, w, NetworkDelivery.ReliableFragmentedSequenced);
    }
}
