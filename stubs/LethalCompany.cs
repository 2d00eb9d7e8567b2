// Stand-in for Lethal Company's own code (Assembly-CSharp): only the members that the mod and its host
// call. There is no network, so an RPC acts on this machine alone, which owns every enemy unless it is
// told otherwise, and no navmesh, so a position on it is the position asked for.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Imitates the game's level, round, enemy and player types with only the fields the mod and the
/// tests touch. Each manager's Awake sets its static Instance. EnemyAI.Update runs only for the
/// owner: it advances the agent every frame and calls DoAIInterval every 0.2 s, which steers toward
/// targetPlayer. KillPlayer marks the player dead and recomputes allPlayersDead.
/// </summary>
public enum CauseOfDeath
{
    Unknown,
    Mauling
}

public class AISearchRoutine
{
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class PlayerStats
{
    public int turnAmount;
}

public class EndOfGameStats
{
    public PlayerStats[] allPlayerStats;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public PlayerControllerB[] allPlayerScripts;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public int randomMapSeed;
    public bool allPlayersDead;
    public int collidersAndRoomMaskAndDefault = 2305;

    private void Awake()
    {
        Instance = this;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    public int GetRandomWeightedIndex(int[] weights, System.Random randomSeed)
    {
        int pick = randomSeed.Next(weights.Sum());
        int index = 0;
        while (pick >= weights[index])
        {
            pick -= weights[index];
            index++;
        }
        return index;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos)
    {
        return pos;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public AudioSource UIAudio;

    private void Awake()
    {
        Instance = this;
    }
}

public abstract class EnemyAI : MonoBehaviour
{
    private const float AI_INTERVAL = 0.2f;
    private float updateDestinationInterval;
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public AudioSource creatureSFX;
    public Animator creatureAnimator;
    public SkinnedMeshRenderer[] skinnedMeshRenderers;
    public MeshRenderer[] meshRenderers;
    public GameObject[] allAINodes;
    public PlayerControllerB targetPlayer;
    public bool moveTowardsDestination = true;
    public bool isEnemyDead;
    public bool IsOwner = true;
    public int currentBehaviourStateIndex;
    public AISearchRoutine currentSearch;

    public virtual void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        allAINodes = GameObject.FindGameObjectsWithTag("AINode");
    }

    public virtual void Update()
    {
        if (!IsOwner)
        {
            return;
        }
        agent.Advance();
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AI_INTERVAL;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && targetPlayer != null)
        {
            agent.SetDestination(RoundManager.Instance.GetNavMeshPosition(targetPlayer.transform.position));
        }
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
    }

    public void StopSearch(AISearchRoutine search, bool clear)
    {
    }

    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public float insanityLevel;
        public bool hasBeenCriticallyInjured;
        public Camera gameplayCamera;
        public CauseOfDeath causeOfDeath;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            StartOfRound.Instance.allPlayersDead = !StartOfRound.Instance.allPlayerScripts.Any(player => player.isPlayerControlled && !player.isPlayerDead);
        }
    }
}
