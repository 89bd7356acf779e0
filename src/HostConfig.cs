using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MoreMonsters;

// Carry the host's config entries to every player when joining a networked game.
internal static partial class HostConfig
{
    private static ConfigFile cfg;
    private static string messageName;
    private static string[] personal;
    private static Dictionary<string, string> whenHostLacksMod;
    private static Func<bool> active;
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    /// <summary>
    /// Cleared whenever no network session is running.
    /// </summary>
    private static IntPtr registeredOn;
    private static float nextSend;
    private static float joinedAt;
    private static string lastSent, lastApplied;

    // Entries the host's settings have changed, with the joiner's own values set aside.
    static readonly Dictionary<ConfigEntryBase, string> originals = new();
    static bool overriding;
    static bool heardFromHost;
    static bool warnedMissing;
    static bool ownSaveOnConfigSet;

    /// <summary>
    /// True only once a message has arrived since overriding began. Begin resets it.
    /// </summary>
    internal static bool FromHost => overriding && heardFromHost;

    // personal: section Name, or Section.Key, for entries everyone keeps locally.
    // isActive: whether the lobby actually carries the mod (null means always).
    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
                              Dictionary<string, string> offWithoutHost, Func<bool> isActive = null)
    {
        cfg = plugin.Config;
        messageName = guid + ".HostConfig";
        personal = personalKeys ?? Array.Empty<string>();
        whenHostLacksMod = offWithoutHost ?? new Dictionary<string, string>();
        active = isActive;
        cfg.SettingChanged += OnSettingChanged;
        plugin.AddComponent<HostConfigRunner>();
    }

    // Saved from the joiner's own settings screen while in someone else's lobby: keep it
    // as their own choice and write the config right away.
    static bool savingPersonal;
    static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        try
        {
            // SavePersonal's own value swaps raise this event again, and savingPersonal stops that
            // from re-entering. Exceptions are swallowed so they never reach the code that raised
            // the event.
            if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition)) SavePersonal();
        }
        catch { }
    }

    static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

    static bool IsPersonal(ConfigDefinition d)
    {
        foreach (var p in personal)
            if (p.EndsWith(".*") ? d.Section == p.Substring(0, p.Length - 2) : Id(d) == p) return true;
        return false;
    }

    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            bool inNetwork = nm != null && nm.IsListening;
            if (inNetwork && !nm.IsServer && (active == null || active())) ClientTick(nm);
            else
            {
                // Leaving a lobby, hosting, or joining a lobby without the mod all put the
                // joiner's own values back first.
                if (overriding) Restore();
                if (inNetwork && nm.IsServer) HostTick(nm);
                if (!inNetwork) registeredOn = IntPtr.Zero;
            }
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings: {e.Message}"); }
    }

    // Sent every 1.5 s while hosting, so a joiner who connects late is brought up to date.
    static void HostTick(NetworkManager nm)
    {
        // Unscaled time, so a zero or slowed time scale doesn't hold up sending.
        if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
        nextSend = Time.unscaledTime + 1.5f;

        var parts = new List<string>();
        foreach (var kv in cfg)
        {
            if (IsPersonal(kv.Key)) continue;
            // Fields are joined with \x1F and entries with \x1E. The receiver skips any entry that
            // doesn't split into exactly three fields.
            parts.Add(kv.Key.Section + "\x1F" + kv.Key.Key + "\x1F" + kv.Value.GetSerializedValue());
        }
        string list = string.Join("\x1E", parts);
        // Room for two bytes per character plus headroom. For example, a 1000-character list gets
        // 2064 bytes.
        using (var writer = new FastBufferWriter(list.Length * 2 + 64, Allocator.Temp))
        {
            writer.WriteValueSafe(list);
            // The fragmented delivery lets the list exceed one packet.
            nm.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        // Logs only when the list changes, so the resend every 1.5 s doesn't flood the log.
        if (list != lastSent)
        {
            lastSent = list; Plugin.Log.LogInfo("Sending this game's settings to all players.");
        }
    }

    static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string list);
            if (!overriding) Begin();
            // Set after Begin, because Begin clears it.
            heardFromHost = true;
            // An identical resend is skipped, but it still counts as hearing from the host.
            if (list == lastApplied) return;
            lastApplied = list;

            int n = 0;
            foreach (var entry in list.Split('\x1E'))
            {
                var f = entry.Split('\x1F');
                if (f.Length != 3) continue;
                var d = new ConfigDefinition(f[0], f[1]);
                // Filtered on this side too, so the joiner's own personal list wins even if the
                // host's differs.
                if (IsPersonal(d)) continue;
                // Entries the host has but this joiner lacks return false and aren't counted.
                if (Set(Id(d), f[2])) n++;
            }
            Plugin.Log.LogInfo($"Using the host's settings ({n} values).");
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings (receive): {e.Message}"); }
    }

    static void Begin()
    {
        overriding = true; heardFromHost = false; warnedMissing = false; lastApplied = null;
        ownSaveOnConfigSet = cfg.SaveOnConfigSet;
        // The old setting is kept so Restore can put it back.
        cfg.SaveOnConfigSet = false;               // Set() mustn't touch the joiner's file
    }

    // Writes the config file with the joiner's own values for every entry the host
    // changed, then puts the host's values back.
    static void SavePersonal()
    {
        savingPersonal = true;
        var hostVals = new Dictionary<ConfigEntryBase, string>();
        try
        {
            // Swap in the joiner's own values just for the write; an entry without one
            // saves as it now is.
            foreach (var kv in originals)
            {
                // The host's value is captured before the swap, so finally can put it back even if
                // Save throws.
                hostVals[kv.Key] = kv.Key.GetSerializedValue();
                kv.Key.SetSerializedValue(kv.Value);
            }
            cfg.Save();
        }
        finally
        {
            foreach (var kv in hostVals) { try { kv.Key.SetSerializedValue(kv.Value); } catch { } }
            savingPersonal = false;
        }
    }

    static bool Set(string id, string value)
    {
        foreach (var kv in cfg)
        {
            if (Id(kv.Key) != id) continue;
            var entry = kv.Value;
            if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();
            // Equal values are left alone so no change event fires.
            if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);
            return true;
        }
        return false;
    }

    static void Restore()
    {
        foreach (var kv in originals)
        {
            try { kv.Key.SetSerializedValue(kv.Value); } catch { }
        }
        originals.Clear();
        overriding = false; heardFromHost = false; lastApplied = null;
        // Saving on set stays off until every value is back, then one explicit Save writes the
        // joiner's file.
        cfg.SaveOnConfigSet = ownSaveOnConfigSet;
        try { cfg.Save(); } catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }
}

/// <summary>
/// IL2CPP components need this pointer constructor.
/// </summary>
public class HostConfigRunner(IntPtr ptr) : MonoBehaviour(ptr)
{
    void Update() => HostConfig.Tick();
}
