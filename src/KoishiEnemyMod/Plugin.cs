/*
 * Builds a template enemy object at load time and an EnemyType that points at it. The object has a
 * nav agent, a 1×2×1 box raised by one unit, a renderer, and a KoishiAI wired to its own audio
 * source and animator. After each scene load, the type is added with rarity 50 to every level of
 * the current round that lacks it. koishiType, set in Awake, links the two steps.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace KoishiEnemy
{
    [BepInPlugin("KoishiEnemyMod", "KoishiEnemyMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ManualLogSource Log;

        private const int ENEMIES_LAYER = 19;
        private const int KOISHI_RARITY = 50;
        private EnemyType koishiType;

        private void Awake()
        {
            Log = Logger;
            GameObject prefab = new GameObject("Koishi");
            prefab.layer = ENEMIES_LAYER;
            DontDestroyOnLoad(prefab);
            prefab.AddComponent<NavMeshAgent>();
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 1f, 0f);
            collider.size = new Vector3(1f, 2f, 1f);
            prefab.AddComponent<MeshRenderer>();
            KoishiAI koishi = prefab.AddComponent<KoishiAI>();
            // Unity's Instantiate points such references at the clone's own components, so each
            // spawned enemy gets its own source and animator.
            koishi.creatureSFX = prefab.AddComponent<AudioSource>();
            koishi.creatureAnimator = prefab.AddComponent<Animator>();
            koishiType = ScriptableObject.CreateInstance<EnemyType>();
            koishiType.enemyName = "Koishi";
            koishiType.enemyPrefab = prefab;
            koishi.enemyType = koishiType;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo("Koishi: plug-in loaded, enemy prefab ready");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (StartOfRound.Instance == null)
            {
                return;
            }
            foreach (SelectableLevel level in StartOfRound.Instance.levels)
            {
                // Matching by reference to koishiType keeps repeated scene loads from adding a
                // second entry.
                if (level.Enemies.Exists(enemy => enemy.enemyType == koishiType))
                {
                    continue;
                }
                level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = koishiType, rarity = KOISHI_RARITY });
                Log.LogInfo($"Koishi: added to {level.PlanetName}");
            }
        }
    }
}
