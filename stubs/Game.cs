// Stand-in for the game: its enemies, their health, the spawner with its wave pick, the run and the players.
// Each method that the plug-in patches exists once, is never inlined, and is called where the game calls it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyType { Crabling, FleshCrab, Spitter, ExplodingTick, FlyingManta, Toad }

public enum EnemySpawnRotation { RANDOM }

public class GameplayPlayer : NetworkBehaviour { }

public class NavMeshEnemyNavigator : MonoBehaviour
{
    public float baseSpeed = 3.5f;
}

public class RunManager : MonoBehaviour
{
    // The wave the run is on, counted from 0.
    public NetworkVariable<int> CurrentWave = new(0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class Enemy : MonoBehaviour
{
    public EnemyType EnemyType;
    public float contactDamage = 10f;
    public Transform visualsRoot;
    // What a touch does to a player, made from contactDamage.
    public float touchDamage { get; private set; }

    public void SetDamageInfo() => touchDamage = contactDamage;

    // On the server, walks toward the nearest player at its agent's speed, stopping at arm's length.
    private void Update()
    {
        var no = GetComponent<NetworkObject>();
        var agent = GetComponentInChildren<NavMeshAgent>();
        if (no == null || no.manager == null || !no.manager.IsServer || agent == null) return;
        var pos = transform.position;
        var nearest = FindObjectsOfType<GameplayPlayer>().OrderBy(p => Vector3.Distance(p.transform.position, pos)).FirstOrDefault();
        if (nearest == null) return;
        var to = nearest.transform.position - pos; to.y = 0f;
        if (to.magnitude < 1f) return;
        transform.position = pos + to.normalized * Mathf.Min(agent.speed * Time.deltaTime, to.magnitude - 1f);
        transform.rotation = Quaternion.LookRotation(to, Vector3.up);
    }
}

public class EnemyHealthContainer : MonoBehaviour
{
    public float baseHealth = 30f;
    public float maxHealth, health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CalculateMaxHealth() => baseHealth;

    public void TakeDamage(float amount)
    {
        if (health <= 0f) return;
        health -= amount;
        PerformHitFeedback();
        if (health > 0f) return;
        SetHealthDepletedOnOwner();
        HealthDepleted();
        GetComponentInParent<NetworkObject>().Despawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformHitFeedback() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealthDepletedOnOwner() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealthDepleted() { }
}

public class EnemySpawner : MonoBehaviour
{
    public Dictionary<EnemyType, NetworkObject> enemyTypeToPrefab = new();
    public float spawnInterval = 2f;
    float nextSpawn;

    // The host spawns a wave enemy every few seconds near a player while a run is on.
    private void Update()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || FindObjectOfType<RunManager>() == null || Time.time < nextSpawn) return;
        nextSpawn = Time.time + spawnInterval;
        var players = FindObjectsOfType<GameplayPlayer>();
        var prefab = GetRandomEnemyForWave();
        if (prefab == null || players.Length == 0) return;
        var a = Random.Range(0f, Mathf.PI * 2f);
        SpawnEnemy(prefab, players[0].transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 12f, EnemySpawnRotation.RANDOM);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObject GetRandomEnemyForWave()
    {
        var all = enemyTypeToPrefab.Values.ToList();
        return all.Count == 0 ? null : all[(int)(Random.value * all.Count) % all.Count];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObject SpawnEnemy(NetworkObject prefab, Vector3 position, EnemySpawnRotation rotation)
    {
        var no = Instantiate(prefab, position, Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up));
        no.gameObject.SetActive(true);
        var health = no.GetComponentInChildren<EnemyHealthContainer>();
        if (health != null) health.health = health.maxHealth = health.CalculateMaxHealth();
        var nav = no.GetComponentInChildren<NavMeshEnemyNavigator>();
        var agent = no.GetComponentInChildren<NavMeshAgent>();
        if (nav != null && agent != null) agent.speed = nav.baseSpeed;
        no.GetComponent<Enemy>()?.SetDamageInfo();
        no.Spawn();
        return no;
    }
}
