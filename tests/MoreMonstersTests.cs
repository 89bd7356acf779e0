using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace MoreMonsters.Tests;

public class MoreMonstersTests
{
    // the game and the plug-in come up before the first test touches them
    public MoreMonstersTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(World).TypeHandle);

    static Enemy[] Enemies() => Object.FindObjectsOfType<Enemy>().ToArray();

    [Fact]
    public void Start_LoadsTheLooksWritesEverySectionAndPatchesTheGame()
    {
        // The plug-in loads once per process, so this line is expected exactly once, not once per
        // test.
        Assert.Equal(1, World.Logged("Loaded 14 monster looks."));
        Assert.Equal(1, World.Logged("MoreMonsters 2.0.2 ready."));
        var file = File.ReadAllText(World.ConfigFile);
        // Every kind gets its section written at start, not only the Yeti and Tribal sections that
        // World pre-wrote.
        foreach (var section in Defs.All.Select(d => d.Name).Append("Debug")) Assert.Contains($"[{section}]", file);
        foreach (var (type, method) in new[] { (typeof(EnemySpawner), "GetRandomEnemyForWave"), (typeof(EnemySpawner), "SpawnEnemy"),
                     (typeof(EnemyHealthContainer), "CalculateMaxHealth"), (typeof(EnemyHealthContainer), "HealthDepleted"), (typeof(RunManager), "OnDestroy") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
        Assert.NotNull(Object.FindObjectOfType<Runner>());
        Assert.NotNull(Object.FindObjectOfType<HostConfigRunner>());
    }

    [Fact]
    public void Settings_ValuesEditedInTheFileAreUsedAndHeldToTheirRange()
    {
        // 7.5 is read from the file World wrote before start. Tribal's 99 there is out of range
        // and reads back as 30.
        Assert.Equal(7.5f, Defs.ByName("Yeti").HealthCfg.Value);
        Assert.Equal(30, Defs.ByName("Tribal").FirstWaveCfg.Value);
    }

    [Fact]
    public void WaveSwap_BuildsTheKindOnItsBaseEnemyWithItsStats()
    {
        var yeti = World.Only("Yeti");
        World.NewRun(yeti.FirstWaveCfg.Value);
        // The log is never cleared, so tests compare counts before and after instead of absolute
        // numbers.
        int notes = World.Logged("First Yeti of this run has appeared.");
        var e = World.WaveSpawn();
        Assert.Equal(EnemyType.FleshCrab, e.EnemyType);
        // Base health times the file's 7.5: 30 × 7.5 = 225.
        Assert.Equal(30f * 7.5f, e.GetComponent<EnemyHealthContainer>().maxHealth, 3);
        // Speed must reach both the navigator's baseSpeed and the NavMeshAgent, or the agent keeps
        // moving at the plain speed.
        Assert.Equal(3.5f * yeti.SpeedCfg.Value, e.GetComponent<NavMeshEnemyNavigator>().baseSpeed, 3);
        Assert.Equal(3.5f * yeti.SpeedCfg.Value, e.GetComponent<NavMeshAgent>().speed, 3);
        Assert.Equal(yeti.SizeCfg.Value, e.transform.localScale.x, 3);
        Assert.Equal(10f * yeti.DamageCfg.Value, e.contactDamage, 3);
        // A second spawn of the kind in the same run must not log the first-appearance line again.
        World.WaveSpawn();
        Assert.Equal(notes + 1, World.Logged("First Yeti of this run has appeared."));
    }

    [Fact]
    public void WaveSwap_StaysPlainBeforeItsFirstWaveOrWhenDisabled()
    {
        var yeti = World.Only("Yeti");
        // NewRun stores the wave one below its argument, so this run is one wave short of the
        // kind's first wave.
        World.NewRun(yeti.FirstWaveCfg.Value - 1);
        Assert.Equal(1f, World.WaveSpawn().transform.localScale.x);
        World.NewRun(yeti.FirstWaveCfg.Value);
        // Disabling the kind wins even at its first wave.
        yeti.Enabled.Value = false;
        Assert.Equal(1f, World.WaveSpawn().transform.localScale.x);
    }

    [Fact]
    public void WaveSwap_AnUnknownBaseEnemyGivesACrablingAndOneWarning()
    {
        var prickles = World.Only("Prickles");
        World.NewRun(prickles.FirstWaveCfg.Value);
        // An unknown name must fall back to a Crabling and warn only once, not once per spawn.
        prickles.BaseCfg.Value = "Dragonfly";
        try
        {
            Assert.Equal(EnemyType.Crabling, World.WaveSpawn().EnemyType);
            Assert.Equal(EnemyType.Crabling, World.WaveSpawn().EnemyType);
            Assert.Equal(1, World.Logged("Prickles: no 'Dragonfly' enemy in this game; using a Crabling instead."));
        }
        finally { prickles.BaseCfg.Value = prickles.BaseEnemy; }
    }

    [Fact]
    public void Looks_TheFigureTakesOverAnimatesFlashesAndDiesWhereItFell()
    {
        World.Only("Demon");
        World.NewRun(20);
        var e = World.WaveSpawn();
        e.GetComponent<NavMeshAgent>().speed = 0f;   // moved by hand below
        var figure = World.Figure(e);
        Assert.NotNull(figure);
        // The enemy's own mesh is hidden with forceRenderingOff, not removed.
        Assert.True(e.visualsRoot.GetComponent<MeshRenderer>().forceRenderingOff);
        float small = figure.transform.localScale.x;
        World.Frames(10);
        Assert.True(figure.transform.localScale.x > small);   // grown in

        // walking sways the bone; standing still (idle) doesn't
        float Sway(bool walk) => Enumerable.Range(0, 20).Max(_ =>
        {
            if (walk) e.transform.position += new Vector3(0.1f, 0f, 0f);
            World.Frames(1);
            return System.Math.Abs(figure.bones[0].localRotation.z);
        });
        Assert.True(Sway(true) > 0.02f);
        // The first still run lets the sway settle, so only the second is measured.
        Sway(false);
        Assert.True(Sway(false) < 0.01f);

        var own = figure.sharedMaterial;
        var health = e.GetComponent<EnemyHealthContainer>();
        health.TakeDamage(1f);
        World.Frames(1);
        Assert.NotEqual(own, figure.sharedMaterial);   // flashed
        // At 0.05 s a frame, the flash is over within five frames (0.25 s).
        World.Frames(4);
        Assert.Equal(own, figure.sharedMaterial);

        health.TakeDamage(1e6f);
        // Detached on death, the figure must stay at this height for the first second.
        var fell = figure.transform.position;
        World.Frames(20);
        // e == null is true here because Unity's equality treats a destroyed object as null.
        Assert.True(e == null && figure != null && figure.transform.parent == null);
        Assert.Equal(fell.y, figure.transform.position.y, 3);
        World.Frames(16);
        Assert.True(figure.transform.position.y < fell.y);   // sinking
        World.Frames(40);
        // 76 frames after death, about 3.8 s, the corpse must be gone.
        Assert.True(figure == null);
    }

    [Fact]
    public void Looks_WithoutALitShaderTheEnemyKeepsItsOwnLook()
    {
        var visuals = typeof(Plugin).Assembly.GetType("MoreMonsters.Visuals");
        void Forget(string field, object value) => AccessTools.Field(visuals, field).SetValue(null, value);
        // Clearing the cached fields makes the shader search run again with no shaders left.
        foreach (var s in Resources.FindObjectsOfTypeAll<Shader>().ToArray()) Object.Destroy(s);
        Forget("shader", null);
        Forget("shaderSearched", false);
        try
        {
            var tribal = World.Only("Tribal");
            World.NewRun(tribal.FirstWaveCfg.Value);
            var e = World.WaveSpawn();
            Assert.Null(World.Figure(e));
            Assert.False(e.visualsRoot.GetComponent<MeshRenderer>().forceRenderingOff);
            Assert.Equal(1, World.Logged("No plain lit shader found."));
        }
        finally
        {
            // The lit shader is recreated and the search reset so later tests find it again.
            new Shader("Universal Render Pipeline/Lit");
            Forget("shaderSearched", false);
        }
    }

    [Fact]
    public void Splits_ADeadZannePopsSmallZannesAroundWhereSheFell()
    {
        World.Only("Zanne");
        World.NewRun(5);
        var small = Defs.ByName("ZanneSmall");
        Plugin.ZanneSplits.Value = 3;
        var zanne = World.WaveSpawn();
        var at = zanne.transform.position;
        zanne.GetComponent<EnemyHealthContainer>().TakeDamage(1e6f);
        World.Frames(1);
        // Popped enemies are told apart by having ZanneSmall's size.
        var popped = Enemies().Where(e => Mathf.Approximately(e.transform.localScale.x, small.SizeCfg.Value)).ToArray();
        Assert.Equal(3, popped.Length);
        // Each one is placed 1.6 units from where Zanne fell.
        Assert.All(popped, e => Assert.Equal(1.6f, Vector3.Distance(e.transform.position, at), 2));
        Assert.All(popped, e => Assert.Equal("MoreMonsters.ZanneSmall", World.Figure(e).name));

        // With zero splits no new enemy appears, so only the three from before remain.
        Plugin.ZanneSplits.Value = 0;
        World.WaveSpawn().GetComponent<EnemyHealthContainer>().TakeDamage(1e6f);
        World.Frames(2);
        Assert.Equal(3, Enemies().Length);
        // ZanneSplits is shared state, so it is set back for other tests.
        Plugin.ZanneSplits.Value = 3;
    }

    [Fact]
    public void DebugKey_SpawnsTheNextKindNearThePlayerAndWarnsWithoutARun()
    {
        World.NewRun(1);
        // The debug key cycles only through kinds that appear in waves.
        var kinds = Defs.All.Where(d => d.InWaves).Select(d => d.Name).ToList();
        string Press()
        {
            var before = Enemies();
            Keyboard.current.Press(Key.F2);
            World.Frames(1);
            var added = Enemies().Except(before).ToArray();
            if (added.Length == 0) return null;
            // The key spawns 7 units from the player, unlike wave spawns at 6.
            Assert.Equal(7f, Vector3.Distance(added[0].transform.position, World.Player.transform.position), 2);
            // The log holds every earlier press, so only the last match names this spawn.
            return Regex.Matches(World.Log, @"Spawned a (\w+) \(debug key\)\.").Last().Groups[1].Value;
        }
        var first = Press();
        var second = Press();
        // The modulo wraps from the last kind back to the first.
        Assert.Equal(kinds[(kinds.IndexOf(first) + 1) % kinds.Count], second);

        int warned = World.Logged("MoreMonsters: no run (or no enemy to build on) right now.");
        // An inactive spawner counts as having no run.
        World.Spawner.gameObject.SetActive(false);
        try { Assert.Null(Press()); }
        finally { World.Spawner.gameObject.SetActive(true); }
        Assert.Equal(warned + 1, World.Logged("no run (or no enemy to build on)"));

        // An empty or unknown key name must spawn nothing.
        foreach (var key in new[] { "", "Banana" })
        {
            Plugin.SpawnKey.Value = key;
            Assert.Null(Press());
        }
        Plugin.SpawnKey.Value = "F2";
    }

    [Fact]
    public void Marks_AJoinerHearsWhichSpawnedEnemyIsWhichKind()
    {
        var wraith = World.Only("Wraith");
        World.NewRun(5);
        var joiner = World.OtherPlayer();
        joiner.Port = World.Net.Port;
        Assert.True(joiner.StartClient());
        string heard = null;
        // The mark message is comma-separated "id:kindId" pairs.
        joiner.CustomMessagingManager.RegisterNamedMessageHandler("minetro.MoreMonsters.Marks", (_, r) => r.ReadValueSafe(out heard));
        try
        {
            var id = World.WaveSpawn().GetComponent<NetworkObject>().NetworkObjectId;
            // The joiner needs both the mark and the spawned object before it can give the enemy
            // its look.
            Assert.True(World.Until(() => heard != null && heard.Split(',').Contains($"{id}:{wraith.Id}")
                                          && joiner.SpawnManager.SpawnedObjects.ContainsKey(id)));
        }
        finally { joiner.Shutdown(); Object.Destroy(joiner.gameObject); }
    }

    [Fact]
    public void Marks_AsJoinerAnEnemyGetsItsLookWhenItArrivesAndIsGivenUpAfter10Seconds()
    {
        var host = World.JoinOtherHost();
        try
        {
            var crabling = World.Spawner.enemyTypeToPrefab[EnemyType.Crabling];
            NetworkObject HostSpawns()
            {
                var no = Object.Instantiate(crabling, new Vector3(3f, 0f, 0f), Quaternion.identity);
                no.gameObject.SetActive(true);
                no.Spawn(host);
                return no;
            }
            Enemy Arrived(ulong id) => World.Until(() => World.Net.SpawnManager.SpawnedObjects.ContainsKey(id))
                ? World.Net.SpawnManager.SpawnedObjects[id].GetComponent<Enemy>() : null;

            var first = HostSpawns().NetworkObjectId;   // once it is here, the host hears this player
            Arrived(first);
            // Ids are handed out in order, so the next two spawns get first + 1 and first + 2.
            // Kind 5 is expected to be the Wraith.
            World.Send(host, "minetro.MoreMonsters.Marks", $"{first + 1}:5,{first + 2}:5");   // before those two come
            var here = Arrived(HostSpawns().NetworkObjectId);
            Assert.True(World.Until(() => World.Figure(here) != null));
            Assert.Equal("MoreMonsters.Wraith", World.Figure(here).name);

            World.Frames(220);   // 11 s: the mark for the enemy that never came is given up
            var late = Arrived(HostSpawns().NetworkObjectId);
            // Ten frames give the late enemy time to take a look if its mark had been kept.
            World.Frames(10);
            Assert.Null(World.Figure(late));
        }
        finally { World.BackToHosting(host); }
    }

    /// <summary>
    /// Returns the text from the [name] header up to the next header, or to the end of the file.
    /// </summary>
    static string Section(string file, string name)
    {
        int at = file.IndexOf($"[{name}]");
        int end = file.IndexOf("\n[", at + 1);
        return end < 0 ? file[at..] : file[at..end];
    }

    [Fact]
    public void HostSettings_AreUsedWithoutTouchingTheFileAndLeavingBringsOwnBack()
    {
        var yeti = Defs.ByName("Yeti");
        yeti.ChanceCfg.Value = 2f;
        var host = World.JoinOtherHost();
        try
        {
            var own = File.ReadAllText(World.ConfigFile);
            Assert.True(World.Until(() =>
            {
                World.Send(host, "minetro.MoreMonsters.HostConfig", "Yeti\u001FChancePercent\u001F42\u001EDebug\u001FSpawnKey\u001FF9");
                return yeti.ChanceCfg.Value == 42f;
            }));
            // The host's Debug values are not taken, so only one value counts.
            Assert.Equal("F2", Plugin.SpawnKey.Value);
            // Host values must never be written to this computer's file.
            Assert.Equal(own, File.ReadAllText(World.ConfigFile));
            Assert.True(World.Logged("Using the host's settings (1 values).") > 0);

            Plugin.SpawnKey.Value = "F3";   // the joiner's own key, saved with its own values for the rest
            var saved = File.ReadAllText(World.ConfigFile);
            Assert.Contains("SpawnKey = F3", Section(saved, "Debug"));
            // The saved file keeps the joiner's own 2, while 42 stays in use.
            Assert.Contains("ChancePercent = 2\n", Section(saved, "Yeti"));
            Assert.Equal(42f, yeti.ChanceCfg.Value);

            int left = World.Logged("Left the game; back to this computer's own settings.");
            host.Shutdown();
            Assert.True(World.Until(() => World.Logged("Left the game; back to this computer's own settings.") > left));
            // Leaving restores the own values, including the key changed while joined.
            Assert.Equal(2f, yeti.ChanceCfg.Value);
            Assert.Equal("F3", Plugin.SpawnKey.Value);
        }
        finally { Plugin.SpawnKey.Value = "F2"; World.BackToHosting(host); }
    }

    [Fact]
    public void HostSettings_AHostWithoutTheModTurnsTheMonstersOffForThatGame()
    {
        World.Only("Yeti");
        var host = World.JoinOtherHost();
        try
        {
            var own = File.ReadAllText(World.ConfigFile);
            int warned = World.Logged("The host doesn't have MoreMonsters");
            // 120 frames at 0.05 s is 6 s.
            World.Frames(120);   // 6 s without a word from the host
            Assert.All(Defs.All.Where(d => d.InWaves), d => Assert.False(d.On));
            Assert.Equal(warned + 1, World.Logged("The host doesn't have MoreMonsters"));
            Assert.Equal(own, File.ReadAllText(World.ConfigFile));
        }
        finally { World.BackToHosting(host); }
        // Back to hosting, the wave kinds must be on again.
        Assert.All(Defs.All.Where(d => d.InWaves), d => Assert.True(d.On));
    }

    [Fact]
    public void RunEnd_ForgetsTheRunAndRemovesTheCorpses()
    {
        World.Only("Cactoro");
        World.NewRun(10);
        int notes = World.Logged("First Cactoro of this run has appeared.");
        var e = World.WaveSpawn();
        var corpse = World.Figure(e);
        e.GetComponent<EnemyHealthContainer>().TakeDamage(1e6f);
        World.Frames(1);
        Assert.True(corpse != null);
        // A new run must destroy leftover corpses and reset the first-appearance note.
        World.NewRun(10);
        Assert.True(corpse == null);
        World.WaveSpawn();
        Assert.Equal(notes + 2, World.Logged("First Cactoro of this run has appeared."));
    }
}
