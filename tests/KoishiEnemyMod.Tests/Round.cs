/*
 * Builds a small world for one test and drives Koishi in it. The constructor sends the console
 * into a buffer read back as Log, seeds Unity's random, fixes the step at 0.02 s and creates the
 * manager singletons. Player, Node and Wall add objects, Spawn picks her prefab from the level and
 * starts her, RunUntil steps her, and Dispose destroys what was made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using KoishiEnemy;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KoishiEnemyMod.Tests
{
    /// <summary>
    /// Tests run one at a time because Round swaps Console.Out, sets Time.deltaTime and replaces
    /// the static singletons, which the whole process shares.
    /// </summary>
    internal sealed class Round : IDisposable
    {
        /// <summary>
        /// Behaviour indices that the tests compare with currentBehaviourStateIndex.
        /// </summary>
        internal const int HAUNTING = 0;
        internal const int ALERT = 1;
        internal const int CHASING = 2;
        internal const int LUNGE = 3;
        internal const int RETARGET = 4;

        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly List<PlayerControllerB> players = new List<PlayerControllerB>();
        private readonly List<PlayerStats> stats = new List<PlayerStats>();
        internal readonly StartOfRound start;
        internal readonly SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
        internal KoishiAI koishi;
        /// <summary>
        /// Simulated seconds; RunUntil adds to this and nothing resets it.
        /// </summary>
        internal float time;

        static Round()
        {
            // A static constructor runs only once, so every Round and every test shares one
            // Plugin.
            new GameObject("BepInEx").AddComponent<Plugin>();
        }

        internal Round(int seed)
        {
            Console.SetOut(output);
            UnityEngine.Random.InitState(seed);
            Time.deltaTime = 0.02f;
            start = Make("StartOfRound", Vector3.zero).AddComponent<StartOfRound>();
            start.levels = new[] { level };
            start.randomMapSeed = seed;
            Make("RoundManager", Vector3.zero).AddComponent<RoundManager>();
            Make("GameNetworkManager", Vector3.zero).AddComponent<GameNetworkManager>();
            HUDManager hud = Make("HUD", Vector3.zero).AddComponent<HUDManager>();
            hud.UIAudio = hud.gameObject.AddComponent<AudioSource>();
        }

        internal string Log => output.ToString();

        internal PlayerControllerB Player(string name, Vector3 position, float insanity = 0f, int turns = 0, bool injured = false)
        {
            PlayerControllerB player = Make(name, position).AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.isPlayerControlled = true;
            player.insanityLevel = insanity;
            player.hasBeenCriticallyInjured = injured;
            player.gameplayCamera = player.gameObject.AddComponent<Camera>();
            player.gameObject.AddComponent<Collider>();
            players.Add(player);
            // stats stays index-aligned with players, and Spawn copies both into StartOfRound.
            stats.Add(new PlayerStats { turnAmount = turns });
            // The first player added becomes the local player, alive or not.
            if (GameNetworkManager.Instance.localPlayerController == null)
            {
                GameNetworkManager.Instance.localPlayerController = player;
            }
            return player;
        }

        internal void Node(string tag, Vector3 position)
        {
            Make(tag, position).tag = tag;
        }

        internal void Wall(Vector3 center, Vector3 size)
        {
            Make("Wall", center).AddComponent<BoxCollider>().size = size;
        }

        internal KoishiAI Spawn(Vector3 position, bool owner = true)
        {
            start.allPlayerScripts = players.ToArray();
            start.gameStats.allPlayerStats = stats.ToArray();
            // Each spawn reloads the scene, which fills the level; the load test shows that a
            // repeated load adds nothing.
            SceneManager.LoadScene("SampleSceneRelay");
            int[] rarities = level.Enemies.Select(enemy => enemy.rarity).ToArray();
            // With Koishi as the only enemy, a positive rarity r gives Next(r) below r, so the
            // loop never advances and index 0 is picked for any seed.
            EnemyType enemyType = level.Enemies[RoundManager.Instance.GetRandomWeightedIndex(rarities, new System.Random(start.randomMapSeed))].enemyType;
            GameObject body = UnityEngine.Object.Instantiate(enemyType.enemyPrefab, position, Quaternion.identity);
            made.Add(body);
            koishi = body.GetComponent<KoishiAI>();
            koishi.IsOwner = owner;
            koishi.Start();
            return koishi;
        }

        internal bool RunUntil(Func<bool> done, float seconds)
        {
            // done is checked after each step, so at least one Update runs; one second is about 50
            // steps, and the exact count depends on float rounding.
            for (float end = time + seconds; time < end; )
            {
                // Only the most recently spawned Koishi is updated.
                koishi.Update();
                time += Time.deltaTime;
                if (done())
                {
                    return true;
                }
            }
            return false;
        }

        internal bool RunUntilState(int state, float seconds)
        {
            return RunUntil(() => koishi.currentBehaviourStateIndex == state, seconds);
        }

        public void Dispose()
        {
            // Destroys every object from Make and every spawned body, then restores the console.
            made.ForEach(UnityEngine.Object.Destroy);
            Console.SetOut(console);
        }

        private GameObject Make(string name, Vector3 position)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = position;
            made.Add(gameObject);
            return gameObject;
        }
    }
}
