/*
 * Holds the built-in monster table and ties each monster to its own BepInEx config section. Each
 * MonsterDef carries hard-coded defaults, and Defs.Bind copies those defaults into config entries
 * that are stored back on the same object. Lookups by Id or Name scan the one shared list. Bind
 * must run before the Cfg fields are read, because they stay null until then.
 */
using BepInEx.Configuration;
using System.Collections.Generic;

namespace MoreMonsters;

// The monsters this mod adds. Each one can be switched off or reweighted from the
// settings screen.
internal sealed class MonsterDef
{
    /// <summary>
    /// Ids in the table run from 1 to 14 with no repeats, so ById finds exactly one entry for each
    /// of them.
    /// </summary>
    public byte Id;
    /// <summary>
    /// Used as the config section name and matched exactly by ByName, so names must stay distinct
    /// to keep each monster's settings apart.
    /// </summary>
    public string Name;
    public string Model;
    public bool Flies, Ranged;
    public string Blurb;

    // The game enemy this one is built on: its movement and attacks.
    public string BaseEnemy;

    /// <summary>
    /// Only a default; Bind copies it into ChanceCfg, and later edits in the config file land
    /// there, not here.
    /// </summary>
    public float Chance;                 // % chance that a normal wave enemy is this instead
    /// <summary>
    /// These values become the config defaults; for example, Zanne's Health of 6 appears as
    /// HealthMultiplier = 6 until the user changes it.
    /// </summary>
    public float Health, Damage, Speed, Size;  // multipliers on the base enemy's values
    public int FirstWave;                // earliest wave it can appear in (1..30)

    /// <summary>
    /// These fields stay null until Bind runs; for monsters that are not in waves, Enabled,
    /// ChanceCfg and FirstWaveCfg stay null even after Bind.
    /// </summary>
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<float> ChanceCfg, HealthCfg, DamageCfg, SpeedCfg, SizeCfg;
    public ConfigEntry<int> FirstWaveCfg;
    public ConfigEntry<string> BaseCfg;
    /// <summary>
    /// True while Enabled is unbound, so ZanneSmall, which never gets an Enabled entry, always
    /// reads as on.
    /// </summary>
    public bool On => Enabled == null || Enabled.Value;

    /// <summary>
    /// False only for ZanneSmall, which Bind then leaves without the Enabled, ChancePercent and
    /// FirstWave settings.
    /// </summary>
    public bool InWaves = true;          // whether it takes part in normal waves
}

internal static class Defs
{
    /// <summary>
    /// Static and built once. Bind writes config entries into these same objects, so every caller
    /// shares one copy of each monster.
    /// </summary>
    internal static readonly List<MonsterDef> All = new()
    {
        new() { Id=1,  Name="Zanne", Model="Big_Orc", Chance=5, FirstWave=2,  Health=6, Damage=1.5f, Speed=0.75f, Size=2.2f,
                BaseEnemy="Crabling",
                Blurb="A big green orc with a spiked club: tough, slow, hits hard, and little orcs jump out when she falls." },

        // The little orcs that jump out of Zanne; never in waves.
        new() { Id=2,  Name="ZanneSmall", Model="Blob_Orc", Chance=0, FirstWave=1,  Health=1.5f, Damage=1,   Speed=1.25f, Size=1.1f,
                InWaves=false,
                BaseEnemy="Crabling",
                Blurb="The little orcs that jump out of Zanne." },

        new() { Id=3,  Name="Boomshroom", Model="Blob_Mushnub_Evolved", Chance=3, FirstWave=3, Health=1.5f, Damage=1.3f, Speed=1.0f, Size=1.4f,
                BaseEnemy="ExplodingTick",
                Blurb="A spiky mushroom that waddles up to you and explodes." },
        new() { Id=4,  Name="Cactoro", Model="Big_Cactoro", Ranged=true, Chance=3, FirstWave=4, Health=2, Damage=1, Speed=1.0f, Size=1.6f,
                BaseEnemy="Spitter",
                Blurb="A cactus in a sombrero that keeps its distance and spits at you." },
        new() { Id=5,  Name="Wraith", Model="Flying_Ghost", Flies=true, Chance=3, FirstWave=1,  Health=0.6f, Damage=1, Speed=1.7f, Size=1.3f,
                BaseEnemy="Crabling",
                Blurb="A ghost: fast and fragile, flies straight at you." },
        new() { Id=6,  Name="Prickles", Model="Blob_GreenSpikyBlob", Chance=3, FirstWave=5, Health=3, Damage=1.5f, Speed=0.7f, Size=1.5f,
                BaseEnemy="FleshCrab",
                Blurb="A spiky green blob: slow, very tough, and it hurts to touch." },
        new() { Id=7,  Name="Buzz", Model="Flying_Armabee_Evolved", Flies=true, Chance=3, FirstWave=6,  Health=1.2f, Damage=1,   Speed=1.2f, Size=1.2f,
                BaseEnemy="FlyingManta",
                Blurb="An armoured bee that flies in from above." },
        new() { Id=8,  Name="Yeti", Model="Big_Yeti", Chance=2, FirstWave=6,  Health=4, Damage=1.4f, Speed=0.8f, Size=2.0f,
                BaseEnemy="FleshCrab",
                Blurb="A yeti: slow and very tough, punches hard." },
        new() { Id=9,  Name="Demon", Model="Big_Demon", Chance=2, FirstWave=5,  Health=2.5f, Damage=1.5f, Speed=1.1f, Size=1.7f,
                BaseEnemy="Crabling",
                Blurb="A red demon with a trident." },
        new() { Id=10, Name="Dragon", Model="Flying_Dragon_Evolved", Flies=true, Chance=2, FirstWave=8, Health=4, Damage=1.5f, Speed=1.0f, Size=1.8f,
                BaseEnemy="FlyingManta",
                Blurb="A winged dragon: tough and hits hard." },
        new() { Id=11, Name="Ninja", Model="Big_Ninja", Chance=2, FirstWave=4,  Health=1.2f, Damage=1.2f, Speed=1.6f, Size=1.5f,
                BaseEnemy="Crabling",
                Blurb="A ninja: very fast, not very tough." },
        new() { Id=12, Name="MushroomKing", Model="Big_MushroomKing", Chance=0.5f, FirstWave=10, Health=15, Damage=2.0f, Speed=0.7f, Size=3.0f,
                BaseEnemy="FleshCrab",
                Blurb="A rare giant: the Mushroom King and his mace. Huge health." },
        new() { Id=13, Name="Squidle", Model="Flying_Squidle", Flies=true, Ranged=true, Chance=2, FirstWave=7, Health=1.5f, Damage=1,   Speed=1.0f, Size=1.5f,
                BaseEnemy="Spitter",
                Blurb="A horned flying imp that spits from a distance." },
        new() { Id=14, Name="Tribal", Model="Big_Tribal", Chance=2, FirstWave=9,  Health=3, Damage=1.5f, Speed=1.0f, Size=1.8f,
                BaseEnemy="Crabling",
                Blurb="A masked warrior." },
    };

    /// <summary>
    /// Linear scan that returns the first match, or null for an unknown id such as 0 or 15.
    /// </summary>
    internal static MonsterDef ById(int id)
    {
        foreach (var d in All) if (d.Id == id) return d;
        return null;
    }

    /// <summary>
    /// Exact, case-sensitive comparison: "zanne" returns null, and so does a null name.
    /// </summary>
    internal static MonsterDef ByName(string name)
    {
        foreach (var d in All) if (d.Name == name) return d;
        return null;
    }

    // Add each monster's settings to the config file.
    internal static void Bind(ConfigFile cfg)
    {
        // Each monster is bound in list order, one section per monster.
        foreach (var d in All)
        {
            string section = d.Name;
            // Checked before any wave setting is created, so monsters kept out of waves never get
            // those keys in the file.
            if (d.InWaves)  // only wave monsters get wave settings
            {
                d.Enabled = cfg.Bind(section, "Enabled", true, d.Blurb + " (host)");
                // The range limits the value to 0 to 100, matching a percentage.
                d.ChanceCfg = cfg.Bind(section, "ChancePercent", d.Chance,
                    new ConfigDescription("Chance that a normal wave enemy is a " + section + " instead.", new AcceptableValueRange<float>(0, 100)));
                // The range keeps FirstWave between 1 and 30, the same span noted on the FirstWave
                // field.
                d.FirstWaveCfg = cfg.Bind(section, "FirstWave", d.FirstWave,
                    new ConfigDescription("First wave of a run a " + section + " can appear in.", new AcceptableValueRange<int>(1, 30)));
            }
            // Which game enemy this is built on (movement, attacks).
            d.BaseCfg = cfg.Bind(section, "BaseEnemy", d.BaseEnemy,
                "The game enemy a " + section + " is built on: its movement and attacks (an EnemyType name: Crabling, FleshCrab, Spitter, ExplodingTick, FlyingManta, Toad...).");
            // Health has a floor of 0.1 so a monster can't be set to zero health.
            // DamageMultiplier, by contrast, may be 0.
            d.HealthCfg = cfg.Bind(section, "HealthMultiplier", d.Health,
                new ConfigDescription("Health compared to the enemy it's built on.", new AcceptableValueRange<float>(0.1f, 100f)));
            d.DamageCfg = cfg.Bind(section, "DamageMultiplier", d.Damage,
                new ConfigDescription("Touch damage compared to the enemy it's built on.", new AcceptableValueRange<float>(0, 20f)));
            d.SpeedCfg = cfg.Bind(section, "SpeedMultiplier", d.Speed,
                new ConfigDescription("Speed compared to the enemy it's built on.", new AcceptableValueRange<float>(0.1f, 5f)));
            // The key is Size, without the Multiplier suffix the other scaling keys use, so any
            // code reading the file must use this exact name.
            d.SizeCfg = cfg.Bind(section, "Size", d.Size,
                new ConfigDescription("Size compared to the enemy it's built on.", new AcceptableValueRange<float>(0.3f, 6f)));
        }
    }
}
