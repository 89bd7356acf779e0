using System;
using Unity.Netcode;
using UnityEngine;

namespace MoreMonsters;

internal static partial class HostConfig
{
    // In someone else's game: listen for the host's settings; a host that sends none after a few seconds
    // hasn't got the mod, so its monsters are off for this game.
    static void ClientTick(NetworkManager nm)
    {
        if (nm.CustomMessagingManager == null) return;
        if (registeredOn != nm.Pointer)
        {
            handler ??= OnReceived;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = nm.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;
        }
        if (heardFromHost || warnedMissing || Time.unscaledTime - joinedAt < 5f) return;
        if (!overriding) Begin();
        foreach (var kv in whenHostLacksMod) Set(kv.Key, kv.Value);
        warnedMissing = true;
        Plugin.Log.LogWarning("The host doesn't have MoreMonsters, so its monsters are off for this game.");
    }
}
