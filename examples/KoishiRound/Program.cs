/*
 * Runs one offline round: it seeds the random state, loads the plug-in, builds a level, three
 * players, twelve tagged nodes and a wall, then loads a scene so the plug-in can register its
 * enemy. It spawns an enemy picked by rarity and calls its Update every 0.02 s of game time until
 * all players are dead or 600 s pass. Then it prints each player's fate.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using KoishiEnemy;
using UnityEngine;
using UnityEngine.SceneManagement;

int seed = args.Length > 0 ? int.Parse(args[0]) : 1;
UnityEngine.Random.InitState(seed);
// Adding the component runs Plugin.Awake at once, which builds the enemy prefab and subscribes to
// sceneLoaded, so it must come before LoadScene.
new GameObject("BepInEx").AddComponent<Plugin>();

StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
level.PlanetName = "41 Experimentation";
round.levels = new[] { level };
round.randomMapSeed = seed;
string[] names = { "Alice", "Bob", "Carol" };
float[] insanity = { 10f, 45f, 25f };
int[] turns = { 120, 40, 300 };
round.allPlayerScripts = new PlayerControllerB[names.Length];
round.gameStats.allPlayerStats = new PlayerStats[names.Length];
for (int i = 0; i < names.Length; i++)
{
    GameObject body = new GameObject(names[i]);
    body.transform.position = new Vector3(i * 4f, 0f, 0f);
    PlayerControllerB player = body.AddComponent<PlayerControllerB>();
    player.playerUsername = names[i];
    player.isPlayerControlled = true;
    player.insanityLevel = insanity[i];
    player.hasBeenCriticallyInjured = i == 1;
    player.gameplayCamera = body.AddComponent<Camera>();
    round.allPlayerScripts[i] = player;
    round.gameStats.allPlayerStats[i] = new PlayerStats { turnAmount = turns[i] };
}
RoundManager roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];
HUDManager hud = new GameObject("HUD").AddComponent<HUDManager>();
hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
for (int i = 0; i < 12; i++)
{
    double angle = i * Math.PI / 6;
    float distance = 5f + i * 5f;
    // Node i lies at angle i × 30° and distance 5 + 5i, so node 1 sits at about (8.66, 0, 5). Even
    // nodes are tagged AINode and odd ones OutsideAINode.
    GameObject node = new GameObject("Node " + i) { tag = i % 2 == 0 ? "AINode" : "OutsideAINode" };
    node.transform.position = new Vector3(distance * (float)Math.Cos(angle), 0f, distance * (float)Math.Sin(angle));
}
// The wall spans x from −20.5 to −19.5 and z from −15 to 15, between the spawn at x = −40 and the
// players at x = 0 to 8.
GameObject wall = new GameObject("Wall");
wall.transform.position = new Vector3(-20f, 1f, 0f);
BoxCollider wallBox = wall.AddComponent<BoxCollider>();
wallBox.size = new Vector3(1f, 4f, 30f);

SceneManager.LoadScene("SampleSceneRelay");
int[] rarities = level.Enemies.Select(enemy => enemy.rarity).ToArray();
EnemyType enemyType = level.Enemies[roundManager.GetRandomWeightedIndex(rarities, new System.Random(seed))].enemyType;
EnemyAI enemy = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, new Vector3(-40f, 0f, 0f), Quaternion.identity).GetComponent<EnemyAI>();
enemy.Start();
Time.deltaTime = 0.02f;
float time = 0f;
for (; time < 600f && !round.allPlayersDead; time += Time.deltaTime)
{
    enemy.Update();
}
Console.WriteLine($"Round over after {time:F0} s of game time");
foreach (PlayerControllerB player in round.allPlayerScripts)
{
    Console.WriteLine(player.isPlayerDead ? $"{player.playerUsername} died ({player.causeOfDeath})" : $"{player.playerUsername} survived");
}
