using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
namespace MoreMonsters;

/// Adds more monsters that turn up in normal waves at a chance.
/// Harmony patches the game's wave picker, and after a spawn gives the new enemy that kind's look and stats.
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Guid also serves as the Harmony id and the network message prefix.
    /// </summary>
    public const string Guid = "minetro.MoreMonsters"; public const string Name = "MoreMonsters"; public const string Version = "2.0.2";
    internal static ManualLogSource Log;
    internal static ConfigEntry<int> ZanneSplits;
    internal static ConfigEntry<string> SpawnKey;

    public override void Load()
    {
        Log = base.Log;
        var offWithoutHost = new System.Collections.Generic.Dictionary<string, string>();
        // Pairs each in-wave kind's "Name.Enabled" key with "false" for HostConfig.
        foreach (var d in Defs.All) if (d.InWaves) offWithoutHost[d.Name + ".Enabled"] = "false";
        HostConfig.Init(this, Guid, new[] { "Debug.SpawnKey" }, offWithoutHost);
        Defs.Bind(Config);
        // Values outside 0..8 are not accepted.
        ZanneSplits = Config.Bind("Zanne", "SplitsInto", 3, new ConfigDescription("Small Zannes that pop out when she dies (0 = none). Their stats are under [ZanneSmall].",
            new AcceptableValueRange<int>(0, 8)));
        SpawnKey = Config.Bind("Debug", "SpawnKey", "F2", "Host: key that spawns a monster near you to try it out; each press brings the next kind (Unity Input System key name). Empty = no key.");
        int looks = Visuals.LoadAll();
        Log.LogInfo($"Loaded {looks} monster looks.");
        // Applies only the patches declared in Monsters.
        new Harmony(Guid).PatchAll(typeof(Monsters));
        // the per-frame work lives on its own component (IL2CPP's plugin type isn't a MonoBehaviour).
        AddComponent<Runner>();
        Log.LogInfo($"{Name} {Version} ready.");
    }
}
