using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.AI;
using Unity.Collections;
using Unity.Netcode;
using Il2CppInterop.Runtime;

namespace MoreMonsters;

/// Makes other enemies show up in normal waves and carries the picks the host makes across to everyone over the network.
[HarmonyPatch]
internal static partial class Monsters
{
    /// <summary>
    /// Prefixed with the plugin Guid so this named message can't clash with another mod's message
    /// of the same name.
    /// </summary>
    private const string MessageName = Plugin.Guid + ".Marks";

    // spawned ids that should be a kind other than plain Crabling -> kind (host keeps; clients get the list)
    private static readonly Dictionary<ulong, MonsterDef> marked = new();
    // enemies already given their look+stats, by native pointer (so it happens once)
    private static readonly HashSet<IntPtr> applied = new();
    // clients: marked ids whose enemy hasn't reached us yet -> (kind, when to give up on it)
    private static readonly Dictionary<ulong, (MonsterDef Def, float Until)> waiting = new();
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    private static IntPtr registeredOn = IntPtr.Zero;
    // the kind picked for the next enemy to spawn (set in the picker, used in the spawn path)
    private static MonsterDef pending;
    /// <summary>
    /// Frame the pick was made in; SpawnEnemy_Prefix drops a pick made in any earlier frame.
    /// </summary>
    private static int pendingFrame;
    // Zanne just died: spot -> how many small ones to pop out
    private static readonly List<(Vector3 At, int Count)> splits = new();
    /// <summary>
    /// Time thresholds for periodic work; setting nextBroadcast to 0 makes the next check due at
    /// once.
    /// </summary>
    private static float nextBroadcast, nextLookup;
    // kinds whose live enemy couldn't be found (for the one-time "no such enemy" note)
    private static readonly HashSet<string> missingBase = new();
    /// <summary>
    /// Grows by one per debug key press so each press brings the next in-wave kind.
    /// </summary>
    private static int debugNext;
    // kinds that have already shown up at least once this run (for the "first X of this run appeared" note)
    private static readonly HashSet<string> seenThisRun = new();

    private static bool IsHost
    {
        get
        {
            // No network manager, or one that isn't listening, counts as host so single play
            // works; errors also count as host.
            try { var nm = NetworkManager.Singleton; return nm == null || !nm.IsListening || nm.IsServer; }
            catch { return true; }
        }
    }

    /// the wave picker: maybe swap what's about to spawn for one of the chosen monsters; remember which.
    [HarmonyPatch(typeof(EnemySpawner), "GetRandomEnemyForWave")]
    [HarmonyPostfix]
    private static void WavePick_Postfix(EnemySpawner __instance, ref NetworkObject __result)
    {
        try
        {
            if (__result == null || !IsHost) return;
            int wave = WaveNumber();
            // Cumulative roll over 0..100: chances 10 and 5 with roll 12 give 2 after the first
            // kind, then -3, so the second kind wins; a roll of 15 or more keeps the game's pick.
            float roll = UnityEngine.Random.value * 100f;
            foreach (MonsterDef def in Defs.All)
            {
                // WaveNumber counts from 1, so FirstWave 1 means from the first wave.
                if (!def.InWaves || !def.On || wave < def.FirstWaveCfg.Value) continue;
                roll -= def.ChanceCfg.Value;
                if (roll >= 0) continue;                      // didn't get this monster; try the next one
                NetworkObject prefab = BasePrefab(__instance, def);
                // Returning leaves the game's own pick in place.
                if (prefab == null) return;                   // couldn't find even a Crabling to build on
                __result = prefab;
                // The frame stamp lets the pick survive into this frame's SpawnEnemy.
                pending = def; pendingFrame = Time.frameCount;
                return;
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (wave pick): {e.Message}"); }
    }

    /// drop a never-used pick at the boundary so it can't linger.
    [HarmonyPatch(typeof(EnemySpawner), "SpawnEnemy")]
    [HarmonyPrefix]
    private static void SpawnEnemy_Prefix()
    {
        // Runs before SpawnEnemy, so a pick from this frame stays for MaxHealth_Postfix and
        // SpawnEnemy_Postfix.
        if (pending != null && pendingFrame != Time.frameCount) pending = null;
    }

    /// make them tougher by the right amount (the game sets maxHealth in CalculateMaxHealth), if asked.
    [HarmonyPatch(typeof(EnemyHealthContainer), "CalculateMaxHealth")]
    [HarmonyPostfix]
    private static void MaxHealth_Postfix(ref float __result)
    {
        // Applies to any max-health calculation made while a pick is pending, which is the spawn
        // of that pick.
        if (pending != null) __result *= pending.HealthCfg.Value;
    }

    /// after SpawnEnemy returns for our pick, give that spawned enemy its look and stats (best-effort, no waiting).
    [HarmonyPatch(typeof(EnemySpawner), "SpawnEnemy")]
    [HarmonyPostfix]
    private static void SpawnEnemy_Postfix(NetworkObject __result)
    {
        // Cleared before anything else so a throw below can't leave the pick set for a later
        // spawn.
        var def = pending; pending = null;
        if (def == null || __result == null) return;
        try
        {
            // Keyed by network id because that id is what clients can match against.
            marked[__result.NetworkObjectId] = def;
            var e = __result.GetComponent<Enemy>();
            if (e != null) { SetSpeed(e, def.SpeedCfg.Value); Apply(e, def); }
            nextBroadcast = 0f;                             // make sure clients hear about it soon
            if (def.InWaves && seenThisRun.Add(def.Name)) Plugin.Log.LogInfo($"First {def.Name} of this run has appeared.");
        }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (after spawn): {e.Message}"); }
    }

    /// the prefab to actually build this kind on: the kind's own prefab if this game has one, else Crabling.
    private static NetworkObject BasePrefab(EnemySpawner s, MonsterDef d)
    {
        var map = s.enemyTypeToPrefab;
        if (map == null) return null;
        // Kind name matched ignoring case; an unknown name or an absent or null prefab falls
        // through to Crabling.
        if (Enum.TryParse(d.BaseCfg.Value, true, out EnemyType want) && map.TryGetValue(want, out var own) && own != null) return own;
        // Logged once per kind per run.
        if (missingBase.Add(d.Name)) Plugin.Log.LogWarning($"{d.Name}: no '{d.BaseCfg.Value}' enemy in this game; using a Crabling instead.");
        return map.TryGetValue(EnemyType.Crabling, out var crab) ? crab : null;
    }

    /// scale the enemy's ground speed. guarded: only runs for the kinds whose multiplier isn't 1.
    private static void SetSpeed(Enemy e, float mult)
    {
        if (Mathf.Approximately(mult, 1f)) return;
        // Separate try blocks so a failure on one speed field still scales the other.
        try { var nav = e.GetComponentInChildren<NavMeshEnemyNavigator>(); if (nav != null) nav.baseSpeed *= mult; } catch { }
        try { var agent = e.GetComponentInChildren<NavMeshAgent>(); if (agent != null) agent.speed *= mult; } catch { }
    }

    /// the wave the run is on, counted from 1 (0 when there is no run).
    private static int WaveNumber()
    {
        try
        {
            var run = UnityEngine.Object.FindObjectOfType<RunManager>();
            // CurrentWave counts from 0: a CurrentWave of 2 gives wave 3.
            return run?.CurrentWave != null ? run.CurrentWave.Value + 1 : 0;
        }
        catch { return 0; }
    }

    /// the run is over: forget everything kept for it.
    [HarmonyPatch(typeof(RunManager), "OnDestroy")]
    [HarmonyPostfix]
    private static void RunEnded()
    {
        marked.Clear();
        applied.Clear();
        waiting.Clear();
        splits.Clear();
        missingBase.Clear();
        seenThisRun.Clear();
        Visuals.Clear();
    }

    private static void Broadcast(NetworkManager nm)
    {
        if (nm.CustomMessagingManager == null) return;               // named messages not up yet (very early in startup)
        var spawned = nm.SpawnManager?.SpawnedObjects;
        // Dead ids are gathered first because removing from a Dictionary while enumerating it
        // throws.
        if (spawned != null)   // forget marks for things that are gone, so the id index can't grow forever
        {
            var dead = new List<ulong>();
            foreach (var k in marked.Keys) if (!spawned.ContainsKey(k)) dead.Add(k);
            foreach (var k in dead) marked.Remove(k);
        }
        if (marked.Count == 0) return;
        var sb = new StringBuilder();
        // Payload is "id:kind" pairs joined by commas, e.g. "1234:2,1240:5", in invariant culture
        // so OnMessage parses it back.
        foreach (var kv in marked)
        { if (sb.Length > 0) sb.Append(','); sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':').Append(kv.Value.Id); }
        string s = sb.ToString();
        // Room for two bytes per character plus 64 spare: 30 characters need 124 bytes.
        var w = new FastBufferWriter(s.Length * 2 + 64, Allocator.Temp);
        // Fragmented delivery lets a long list exceed one packet; the Temp buffer is disposed even
        // if sending throws.
        try { w.WriteValueSafe(s); nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, w, NetworkDelivery.ReliableFragmentedSequenced); }
        finally { w.Dispose(); }
    }

    private static void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string s);
            // One 10-second deadline shared by every entry in this message.
            var until = Time.unscaledTime + 10f;
            foreach (var part in s.Split(','))
            {
                int c = part.IndexOf(':');
                // Skips parts with no colon or an empty id.
                if (c <= 0) continue;
                if (!ulong.TryParse(part.Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong id)) continue;
                if (!int.TryParse(part.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)) continue;
                var def = Defs.ById(kind);
                // Unknown kinds are skipped; an id already waiting keeps its first deadline, so
                // repeated broadcasts never extend it.
                if (def == null || waiting.ContainsKey(id)) continue;
                waiting[id] = (def, until);
            }
            // Tries at once, since the enemy may already be spawned here.
            Resolve(NetworkManager.Singleton);
        }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (receive): {e.Message}"); }
    }

    private static void Resolve(NetworkManager nm)
    {
        var spawned = nm?.SpawnManager?.SpawnedObjects;
        if (spawned == null) return;
        var done = new List<ulong>();
        foreach (var kv in waiting)
        {
            if (spawned.TryGetValue(kv.Key, out var no) && no != null)
            {
                var e = no.GetComponent<Enemy>();
                // An object without an Enemy component is still taken off the list.
                if (e != null) Apply(e, kv.Value.Def);
                done.Add(kv.Key);
            }
            else if (Time.unscaledTime > kv.Value.Until) done.Add(kv.Key);   // gave up (enemy gone / out of reach)
        }
        foreach (var id in done) waiting.Remove(id);
    }

    private static void SpawnKey()
    {
        string s = Plugin.SpawnKey.Value;
        // An empty, unknown or None key turns the debug key off.
        if (string.IsNullOrEmpty(s) || !Enum.TryParse(s, true, out UnityEngine.InputSystem.Key key) || key == UnityEngine.InputSystem.Key.None) return;
        if (UnityEngine.InputSystem.Keyboard.current?[key] is not { wasPressedThisFrame: true }) return;
        var picks = Defs.All.FindAll(d => d.InWaves);
        if (picks.Count == 0) return;
        var def = picks[debugNext++ % picks.Count];
        var spawner = Spawner();
        var prefab = spawner != null ? BasePrefab(spawner, def) : null;
        if (prefab == null) { Plugin.Log.LogWarning("MoreMonsters: no run (or no enemy to build on) right now."); return; }
        Vector3 from = Vector3.zero;
        // Spawns near the locally owned player, or around the origin if none is found.
        foreach (var gp in UnityEngine.Object.FindObjectsOfType<GameplayPlayer>()) { if (gp != null && gp.IsOwner) { from = gp.transform.position; break; } }
        // Unit direction on the ground plane times 7: a point 7 units away in x and z.
        var a = UnityEngine.Random.insideUnitCircle.normalized * 7f;
        SpawnOne(spawner, prefab, from + new Vector3(a.x, 0f, a.y), def);
        Plugin.Log.LogInfo($"Spawned a {def.Name} (debug key).");
    }

    /// give an enemy this picks look and scaled stats (once). Stuff on the object isn't sent to clients, so each does this locally.
    private static void Apply(Enemy e, MonsterDef def)
    {
        // Native pointer identifies the enemy; a failed Add means it was already done.
        if (e == null || def == null || !applied.Add(e.Pointer)) return;
        try { e.transform.localScale *= def.SizeCfg.Value; } catch { }
        if (!Mathf.Approximately(def.DamageCfg.Value, 1f))
            try { e.contactDamage *= def.DamageCfg.Value; e.SetDamageInfo(); } catch (Exception ex) { Plugin.Log.LogWarning($"{def.Name} (damage): {ex.Message}"); }
        Visuals.Attach(e, def);
    }

    /// flash + pop when the monster takes a hit / is about to die.
    [HarmonyPatch(typeof(EnemyHealthContainer), "PerformHitFeedback")]
    [HarmonyPostfix]
    private static void Hit_Postfix(EnemyHealthContainer __instance)
    {
        try { var e = __instance.GetComponentInParent<Enemy>(); if (e != null && Visuals.Has(e)) Visuals.Hit(e); } catch { }
    }

    [HarmonyPatch(typeof(EnemyHealthContainer), "HealthDepleted")]
    [HarmonyPostfix]
    private static void Died_Postfix(EnemyHealthContainer __instance)
    {
        try { var e = __instance.GetComponentInParent<Enemy>(); if (e != null && Visuals.Has(e)) Visuals.Died(e); } catch { }
    }

    /// host: one of ours just died -> if it is a Zanne, remember to pop its small ones out (next frame).
    [HarmonyPatch(typeof(EnemyHealthContainer), "SetHealthDepletedOnOwner")]
    [HarmonyPostfix]
    private static void Depleted_Postfix(EnemyHealthContainer __instance)
    {
        try
        {
            // Only the host fills marked, so clients never queue splits.
            if (!IsHost) return;
            var no = __instance.GetComponentInParent<NetworkObject>();
            if (no == null || !marked.TryGetValue(no.NetworkObjectId, out var def)) return;
            // Dropped so a second depletion can't queue splits again.
            marked.Remove(no.NetworkObjectId);
            // Only queued here; SpawnSplits builds them later, outside this death callback.
            if (def.Name == "Zanne" && Plugin.ZanneSplits.Value > 0) splits.Add((no.transform.position, Plugin.ZanneSplits.Value));
        }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (death): {e.Message}"); }
    }

    /// build the queued Zanne splits: each small one is its own enemy (own id, own stats).
    private static void SpawnSplits()
    {
        if (splits.Count == 0) return;
        var small = Defs.ByName("ZanneSmall");
        var s = Spawner();
        var prefab = s != null && small != null ? BasePrefab(s, small) : null;
        // Copied and cleared first, so the queue is emptied even when no prefab is found and those
        // splits are dropped.
        var work = new List<(Vector3 At, int Count)>(splits); splits.Clear();
        if (prefab == null) return;
        const float ring = 1.6f;
        foreach (var q in work)
        {
            var at = q.At;
            for (int i = 0, n = q.Count; i < n; i++)
            {
                // Even spacing with jitter of up to half a step: for n = 3, steps are 2π/3 and the
                // first angle falls in 0..π/3.
                float a = (i + UnityEngine.Random.value * 0.5f) / n * Mathf.PI * 2f;
                // Placed on a 1.6-unit ring around the death spot.
                SpawnOne(s, prefab, at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring, small);
            }
        }
    }

    private static void SpawnOne(EnemySpawner s, NetworkObject prefab, Vector3 at, MonsterDef def)
    {
        // Marks the spawn as ours for the health and after-spawn patches; finally clears it even
        // if SpawnEnemy throws.
        pending = def; pendingFrame = Time.frameCount;
        try { s.SpawnEnemy(prefab, at, EnemySpawnRotation.RANDOM); }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (spawn {def.Name}): {e.Message}"); }
        finally { pending = null; }
    }

    /// <summary>
    /// Null when no spawner exists or the lookup throws.
    /// </summary>
    private static EnemySpawner Spawner() { try { return UnityEngine.Object.FindObjectOfType<EnemySpawner>(); } catch { return null; } }
}
