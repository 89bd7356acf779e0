/*
 * Runs once per frame. It registers the named-message handler again whenever the network manager's
 * pointer differs from the one last registered on. As host, it then runs the spawn-key and split
 * steps and broadcasts at most once a second. Otherwise, while anything is waiting, it retries
 * Resolve every quarter second.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace MoreMonsters;

internal static partial class Monsters
{
    /// the per-frame work: hear the host's marks, and as host the debug key, Zanne splits and sending the marks.
    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            bool inNetwork = nm != null && nm.IsListening;
            if (!inNetwork) registeredOn = IntPtr.Zero;               // a new game registers again
            else if (registeredOn != nm.Pointer && nm.CustomMessagingManager != null)
            {
                handler ??= OnMessage;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, handler);
                registeredOn = nm.Pointer;
            }
            if (IsHost)
            {
                SpawnKey();
                SpawnSplits();
                if (inNetwork && Time.unscaledTime >= nextBroadcast) { nextBroadcast = Time.unscaledTime + 1f; Broadcast(nm); }
            }
            else if (waiting.Count > 0 && Time.unscaledTime >= nextLookup) { nextLookup = Time.unscaledTime + 0.25f; Resolve(nm); }
        }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (tick): {e.Message}"); }
        // This sits in its own try, so an exception in the work above doesn't skip the visuals
        // update for this frame.
        try { Visuals.Tick(); }
        catch (Exception e) { Plugin.Log.LogError($"MoreMonsters (looks): {e.Message}"); }
    }
}
