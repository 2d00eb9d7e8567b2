/*
 * Drives a monster that stays unseen while it drifts toward one chosen player, sometimes raises an
 * audio alert, and on a real alert warps to a spot near that player, charges, and ends with a
 * short straight lunge that can kill. Start sets up renderers, audio and a seeded random source.
 * On the owner it then picks a victim by weighted fear and enters Haunting. Update advances the
 * frame timers of the current state. DoAIInterval handles re-pathing and retargeting. Every state
 * change goes through SwitchToState, which syncs the state index and runs the matching Enter
 * method. Visibility and the collider are toggled per state.
 */
using GameNetcodeStuff;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;

namespace KoishiEnemy
{
    /// <summary>
    /// Runs a five-state cycle: Haunting, Alert, then either back to Haunting or on through Chasing
    /// and Lunge, with Retarget as a short pause before a new victim is chosen.
    /// </summary>
    public class KoishiAI : EnemyAI
    {
        /// <summary>
        /// The numeric values are cast to and from currentBehaviourStateIndex and sent through
        /// SwitchToBehaviourClientRpc, so reordering members changes the indices that every client
        /// sees.
        /// </summary>
        private enum State
        {
            Haunting,
            Alert,
            Chasing,
            Lunge,
            Retarget
        }

        [Header("Koishi Settings")]
        public AudioClip alertSound;
        public AudioClip alertShortSound;
        public AudioClip chargeFootsteps;
        public AudioClip attackSound;
        public AudioClip chaseVoice;
        public AudioClip phonePickup;
        public AudioClip koishiPart1;

        private Vector3 lungeDirection;
        private Vector3 lungeTarget;
        /// <summary>
        /// Index of the alert clip now playing. It ranges from 0 up to GetMaxAlertPhase: 4 for an
        /// enhanced alert, 1 for a real one, 0 for a false alarm.
        /// </summary>
        private int alertPhase = 0;
        private float alertPhaseTimer = 0f;
        /// <summary>
        /// Set only in EnterAlert, and only for a real alert whose chase chance is above 0.6. It
        /// selects the longer five-clip alert sequence.
        /// </summary>
        private bool enhancedAlert = false;
        private float lungeTimer = 0f;
        private float hauntCheckTimer = 0f;
        /// <summary>
        /// Seconds spent haunting since the last reset. The alert chance grows with it, and it is
        /// zeroed after every false alarm or failed warp.
        /// </summary>
        private float hauntElapsed = 0f;
        private bool hasHitPlayer = false;
        private float retargetTimer = 0f;
        /// <summary>
        /// Rolled once per alert in UpdateHaunting. It decides whether the alert ends in a chase or
        /// goes back to haunting.
        /// </summary>
        private bool alertIsReal;
        private float chaseTimer;
        private const float CHASE_TIMEOUT = 20f;
        /// <summary>
        /// Seeded from the map seed, so machines sharing a seed draw the same sequence of victim
        /// picks. Only ChoosePlayerToHaunt uses it; every other roll uses UnityEngine.Random.
        /// </summary>
        private System.Random koishiRandom;
        /// <summary>
        /// lastPosition and stuckTimer are shared by CheckStuck in both Haunting and Chasing. Start
        /// resets them so the first frame does not measure from the origin.
        /// </summary>
        private Vector3 lastPosition = Vector3.zero;
        private float stuckTimer = 0f;
        /// <summary>
        /// Units per second. Moving slower than this while the agent is not stopped counts toward
        /// the STUCK_WARP_TIME of 3 seconds.
        /// </summary>
        private const float STUCK_CHECK_SPEED = 0.5f;
        private const float STUCK_WARP_TIME = 3f;
        private const float HAUNT_CHECK_INTERVAL = 1f;
        private const float LUNGE_TRIGGER_DISTANCE = 10f;
        /// <summary>
        /// Distance per second. With LUNGE_DURATION of 1 second the lunge covers about 25 units,
        /// unless a wall ends it early.
        /// </summary>
        private const float LUNGE_DISTANCE = 25f;
        private const float LUNGE_DURATION = 1f;

        public override void Start()
        {
            base.Start();
            // Fills the renderer arrays from child objects when the prefab left them empty, so
            // SetVisible and SetInvisible always have something to toggle.
            if (skinnedMeshRenderers == null || skinnedMeshRenderers.Length == 0)
            {
                skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            }
            if (meshRenderers == null || meshRenderers.Length == 0)
            {
                meshRenderers = GetComponentsInChildren<MeshRenderer>();
            }
            LoadEmbeddedAudio();
            // Makes creatureSFX fully 3D, fading linearly from 1 to 50 units, so other players
            // hear the charge footsteps and attack sound from its position.
            if (creatureSFX != null)
            {
                creatureSFX.spatialBlend = 1f;
                creatureSFX.maxDistance = 50f;
                creatureSFX.rolloffMode = AudioRolloffMode.Linear;
                creatureSFX.minDistance = 1f;
            }
            // Starts hidden on every machine. Only the owner goes on to choose a target and set a
            // state.
            SetInvisible();
            koishiRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 314);
            lastPosition = transform.position;
            stuckTimer = 0f;
            if (!IsOwner)
            {
                return;
            }
            ChoosePlayerToHaunt();
            SwitchToState(State.Haunting);
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            // Only Haunting, Chasing and Retarget have interval work. Alert and Lunge are driven
            // entirely per frame in Update.
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Haunting:
                    DoHaunting();
                    break;
                case State.Chasing:
                    DoChasing();
                    break;
                case State.Retarget:
                    DoRetarget();
                    break;
            }
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead || !IsOwner)
            {
                return;
            }
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Haunting:
                    UpdateHaunting();
                    break;
                case State.Alert:
                    UpdateAlert();
                    break;
                case State.Chasing:
                    UpdateChasing();
                    break;
                case State.Lunge:
                    UpdateLunge();
                    break;
                case State.Retarget:
                    // Retarget only counts down here. DoRetarget, on the AI interval, acts once
                    // the timer reaches zero.
                    retargetTimer -= Time.deltaTime;
                    break;
            }
        }

        /// <summary>
        /// Scores a player from 80 up to 180. Up to 50 is added for insanity relative to the most
        /// insane controlled player, with the divisor floored at 1. Up to 30 is added for
        /// turnAmount relative to the highest count. Critical injury adds 20. Example: half the top
        /// insanity gives 25, the top turn count gives 30, no injury gives 0, so fear is 135.
        /// </summary>
        private int CalculateFear(PlayerControllerB player)
        {
            int fear = 80;
            float maxInsanity = 0f;
            for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = StartOfRound.Instance.allPlayerScripts[i];
                if (p.isPlayerControlled && p.insanityLevel > maxInsanity)
                {
                    maxInsanity = p.insanityLevel;
                }
            }
            if (maxInsanity > 0f)
            {
                // If every player's insanity is below 1, the divisor becomes 1. A player at 0.5
                // insanity then gets a ratio of 0.5 and adds 25.
                float ratio = Mathf.Clamp01(player.insanityLevel / Mathf.Max(maxInsanity, 1f));
                fear += Mathf.RoundToInt(ratio * 50f);
            }
            int maxTurns = 0;
            int playerIndex = -1;
            for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
            {
                if (StartOfRound.Instance.allPlayerScripts[i] == player)
                {
                    playerIndex = i;
                }
                // This indexes gameStats.allPlayerStats with the same index as allPlayerScripts.
                // That requires both arrays to line up player for player and to be at least as
                // long.
                if (StartOfRound.Instance.gameStats.allPlayerStats[i].turnAmount > maxTurns)
                {
                    maxTurns = StartOfRound.Instance.gameStats.allPlayerStats[i].turnAmount;
                }
            }
            if (playerIndex >= 0 && maxTurns > 0)
            {
                float ratio = (float)StartOfRound.Instance.gameStats.allPlayerStats[playerIndex].turnAmount / maxTurns;
                fear += Mathf.RoundToInt(ratio * 30f);
            }
            if (player.hasBeenCriticallyInjured)
            {
                fear += 20;
            }
            return fear;
        }

        /// <summary>
        /// Maps fear onto a chase chance of 0.85 times (fear/180) squared. Fear 80 gives about
        /// 0.17, fear 135 gives about 0.48, and fear 180 gives 0.85. Because of the squaring,
        /// low-fear players are rarely chased.
        /// </summary>
        private float FearToChaseChance(int fear)
        {
            float normalized = Mathf.Clamp01(fear / 180f);
            return 0.85f * normalized * normalized;
        }

        private void ChoosePlayerToHaunt()
        {
            // Dead or uncontrolled players get weight 0, so the weighted pick can only land on a
            // living, controlled player.
            int[] weights = new int[StartOfRound.Instance.allPlayerScripts.Length];
            bool anyAlive = false;
            for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = StartOfRound.Instance.allPlayerScripts[i];
                if (!p.isPlayerControlled || p.isPlayerDead)
                {
                    weights[i] = 0;
                    continue;
                }
                weights[i] = CalculateFear(p);
                anyAlive = true;
            }
            // With nobody alive the current targetPlayer stays as it was. The callers still switch
            // state, and the null and dead checks in later methods cope with that.
            if (!anyAlive)
            {
                return;
            }
            targetPlayer = StartOfRound.Instance.allPlayerScripts[RoundManager.Instance.GetRandomWeightedIndex(weights, koishiRandom)];
            Plugin.Log.LogInfo($"Koishi now haunting: {targetPlayer.playerUsername} (FEAR={CalculateFear(targetPlayer)})");
        }

        private void EnterHaunting()
        {
            // Delays the first alert roll by one full interval and resets the elapsed time that
            // the alert chance grows from.
            hauntCheckTimer = HAUNT_CHECK_INTERVAL;
            hauntElapsed = 0f;
            agent.isStopped = false;
            // Haunting speed. Chasing uses 20, and Alert and Retarget stop the agent.
            agent.speed = 7f;
            SetInvisible();
            SetColliderEnabled(false);
            if (targetPlayer != null)
            {
                SetMovingTowardsTargetPlayer(targetPlayer);
                moveTowardsDestination = true;
            }
        }

        private void DoHaunting()
        {
            // A dead or missing victim triggers a new weighted pick without moving this tick.
            // Movement resumes on the next interval.
            if (targetPlayer == null || targetPlayer.isPlayerDead)
            {
                ChoosePlayerToHaunt();
                return;
            }
            agent.speed = 7f;
            SetMovingTowardsTargetPlayer(targetPlayer);
        }

        private void UpdateHaunting()
        {
            hauntElapsed += Time.deltaTime;
            hauntCheckTimer -= Time.deltaTime;
            CheckStuck();
            // Rolls for an alert once per second. The chance is 0.045 × ln(1 + t/60) / ln 4, which
            // is 0 at t = 0, 0.0225 at 60 s and 0.045 at 180 s, and keeps slowly climbing after
            // that.
            if (hauntCheckTimer <= 0f)
            {
                hauntCheckTimer = HAUNT_CHECK_INTERVAL;
                if (targetPlayer != null && !targetPlayer.isPlayerDead)
                {
                    float alertChance = 0.045f * Mathf.Log(1f + hauntElapsed / 60f) / Mathf.Log(4f);
                    if (UnityEngine.Random.value < alertChance)
                    {
                        int fear = CalculateFear(targetPlayer);
                        float chaseChance = FearToChaseChance(fear);
                        // This is the second roll. The first decides that an alert happens at all;
                        // this one uses the victim's current fear to decide whether it is real.
                        alertIsReal = UnityEngine.Random.value < chaseChance;
                        Plugin.Log.LogInfo($"Koishi alert! elapsed={hauntElapsed:F0}s, alertChance={alertChance:P0}, FEAR={fear}, chaseChance={chaseChance:P0}, real={alertIsReal}");
                        SwitchToState(State.Alert);
                    }
                }
            }
        }

        /// <summary>
        /// Freezes the agent while the clips play. Fear is computed again here, so enhancedAlert
        /// uses the fear at this moment, not the value logged in UpdateHaunting.
        /// </summary>
        private void EnterAlert()
        {
            agent.speed = 0f;
            agent.isStopped = true;
            alertPhase = 0;
            int fear = targetPlayer != null ? CalculateFear(targetPlayer) : 80;
            float chaseChance = FearToChaseChance(fear);
            // A chase chance above 0.6 needs fear/180 above about 0.84, which means fear of at
            // least 152.
            enhancedAlert = alertIsReal && chaseChance > 0.6f;
            Plugin.Log.LogInfo($"Koishi alert: enhanced={enhancedAlert}, chaseChance={chaseChance:P0}, real={alertIsReal}");
            PlayAlertPhase(0);
        }

        /// <summary>
        /// Sets alertPhaseTimer to the clip length, or to a fixed fallback when the clip is null.
        /// The sequence timing is therefore the same whether or not anything is heard. Sound plays
        /// only when the local player is the target, through the HUD's UI source, so it is not
        /// positioned in 3D.
        /// </summary>
        private void PlayAlertPhase(int phase)
        {
            alertPhase = phase;
            bool isLocalTarget = targetPlayer != null && targetPlayer == GameNetworkManager.Instance.localPlayerController;
            if (enhancedAlert)
            {
                switch (phase)
                {
                    // The enhanced sequence runs short alert, short alert, phone pickup, part one,
                    // then the chase voice, which is five clips for phases 0 to 4.
                    case 0:
                    case 1:
                        alertPhaseTimer = alertShortSound != null ? alertShortSound.length : 1f;
                        if (alertShortSound != null && isLocalTarget)
                            HUDManager.Instance.UIAudio.PlayOneShot(alertShortSound, 0.3f);
                        break;
                    case 2:
                        alertPhaseTimer = phonePickup != null ? phonePickup.length : 0.5f;
                        if (phonePickup != null && isLocalTarget)
                            HUDManager.Instance.UIAudio.PlayOneShot(phonePickup, 0.5f);
                        break;
                    case 3:
                        alertPhaseTimer = koishiPart1 != null ? koishiPart1.length : 3f;
                        if (koishiPart1 != null && isLocalTarget)
                            HUDManager.Instance.UIAudio.PlayOneShot(koishiPart1, 0.8f);
                        break;
                    case 4:
                        alertPhaseTimer = chaseVoice != null ? chaseVoice.length : 3f;
                        if (chaseVoice != null && isLocalTarget)
                            HUDManager.Instance.UIAudio.PlayOneShot(chaseVoice, 0.8f);
                        break;
                }
                return;
            }
            // The normal sequence is the long alert, followed by the chase voice only when
            // GetMaxAlertPhase allows phase 1, which happens on a real alert.
            switch (phase)
            {
                case 0:
                    alertPhaseTimer = alertSound != null ? alertSound.length : 8.5f;
                    if (alertSound != null && isLocalTarget)
                        HUDManager.Instance.UIAudio.PlayOneShot(alertSound, 0.3f);
                    break;
                case 1:
                    alertPhaseTimer = chaseVoice != null ? chaseVoice.length : 3f;
                    if (chaseVoice != null && isLocalTarget)
                        HUDManager.Instance.UIAudio.PlayOneShot(chaseVoice, 0.8f);
                    break;
            }
        }

        private int GetMaxAlertPhase()
        {
            if (enhancedAlert)
            {
                return 4;
            }
            return alertIsReal ? 1 : 0;
        }

        /// <summary>
        /// Advances one phase each time the timer runs out. After the last phase, a real alert
        /// warps near the victim and starts the chase. If the warp finds no node, or the alert is
        /// false, haunting resumes with the alert clock reset.
        /// </summary>
        private void UpdateAlert()
        {
            alertPhaseTimer -= Time.deltaTime;
            if (alertPhaseTimer > 0f) return;
            if (alertPhase < GetMaxAlertPhase())
            {
                PlayAlertPhase(alertPhase + 1);
            }
            else if (alertIsReal)
            {
                if (targetPlayer != null)
                {
                    Vector3 warpPos = FindWarpPositionWithLOS(targetPlayer);
                    // FindWarpPositionWithLOS returns Vector3.zero to mean that no usable node was
                    // found.
                    if (warpPos != Vector3.zero)
                    {
                        agent.Warp(warpPos);
                        SwitchToState(State.Chasing);
                    }
                    else
                    {
                        Plugin.Log.LogInfo("Koishi: warp failed, no valid LOS node. Treating as false alarm.");
                        hauntElapsed = 0f;
                        SwitchToState(State.Haunting);
                    }
                }
                else
                {
                    SwitchToState(State.Haunting);
                }
            }
            else
            {
                Plugin.Log.LogInfo("Koishi: false alarm, resuming haunt");
                hauntElapsed = 0f;
                SwitchToState(State.Haunting);
            }
        }

        /// <summary>
        /// The chase stays invisible and without a collider. Only the looped footsteps on
        /// creatureSFX reveal it, and the player becomes visible only when the lunge starts.
        /// </summary>
        private void EnterChasing()
        {
            hasHitPlayer = false;
            chaseTimer = 0f;
            SetInvisible();
            SetColliderEnabled(false);
            agent.isStopped = false;
            agent.speed = 20f;
            if (chargeFootsteps != null && creatureSFX != null)
            {
                creatureSFX.clip = chargeFootsteps;
                creatureSFX.loop = true;
                creatureSFX.volume = 1.5f;
                creatureSFX.Play();
            }
            Plugin.Log.LogInfo("Koishi: chase started immediately after alert audio!");
        }

        private void DoChasing()
        {
            if (targetPlayer == null || targetPlayer.isPlayerDead)
            {
                StopChargeAudio();
                SwitchToState(State.Retarget);
                return;
            }
            SetMovingTowardsTargetPlayer(targetPlayer);
        }

        /// <summary>
        /// Within 10 units, a clear line from half a unit above this object to the victim's camera
        /// starts the lunge. Otherwise, after 20 seconds it gives up. The timeout is checked only
        /// while the victim is beyond 10 units, so a blocked line of sight inside that range keeps
        /// the chase going.
        /// </summary>
        private void UpdateChasing()
        {
            if (targetPlayer == null) return;
            chaseTimer += Time.deltaTime;
            CheckStuck();
            float dist = Vector3.Distance(transform.position, targetPlayer.transform.position);
            if (dist <= LUNGE_TRIGGER_DISTANCE)
            {
                bool hasLOS = !Physics.Linecast(transform.position + Vector3.up * 0.5f,
                    targetPlayer.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
                if (hasLOS)
                {
                    StopChargeAudio();
                    SwitchToState(State.Lunge);
                }
            }
            else if (chaseTimer >= CHASE_TIMEOUT)
            {
                Plugin.Log.LogInfo($"Koishi: chase timeout ({CHASE_TIMEOUT}s), dist={dist:F0}m. Giving up.");
                StopChargeAudio();
                SwitchToState(State.Retarget);
            }
        }

        /// <summary>
        /// Clearing loop and clip here keeps the footstep loop from carrying into the lunge's
        /// PlayOneShot or into a later state.
        /// </summary>
        private void StopChargeAudio()
        {
            if (creatureSFX != null)
            {
                creatureSFX.loop = false;
                creatureSFX.Stop();
                creatureSFX.clip = null;
            }
        }

        /// <summary>
        /// The direction is fixed once at the start, so the lunge is a straight dash that does not
        /// track the victim. Turning updatePosition off lets UpdateLunge move the transform
        /// directly without the agent pulling it back.
        /// </summary>
        private void EnterLunge()
        {
            lungeTimer = LUNGE_DURATION;
            hasHitPlayer = false;
            SetVisible();
            SetColliderEnabled(true);
            lungeDirection = (targetPlayer.transform.position - transform.position).normalized;
            lungeTarget = transform.position + lungeDirection * LUNGE_DISTANCE;
            agent.isStopped = true;
            agent.updatePosition = false;
            creatureAnimator.SetTrigger("Attack");
            if (attackSound != null && creatureSFX != null)
            {
                creatureSFX.PlayOneShot(attackSound);
            }
            Plugin.Log.LogInfo("Koishi: LUNGE!");
        }

        /// <summary>
        /// Each frame moves LUNGE_DISTANCE × deltaTime along the fixed direction. Before moving, it
        /// probes that step plus 0.3 units for walls. At 60 fps the step is about 0.42 units and
        /// the probe about 0.72.
        /// </summary>
        private void UpdateLunge()
        {
            lungeTimer -= Time.deltaTime;
            float moveStep = LUNGE_DISTANCE * Time.deltaTime;
            bool hitWall = Physics.Raycast(transform.position + Vector3.up * 0.5f,
                lungeDirection, moveStep + 0.3f, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
            if (hitWall)
            {
                Plugin.Log.LogInfo("Koishi: lunge hit wall, stopping early");
                // Both exits give position control back to the agent and warp it onto the nearest
                // NavMesh point, because the manual dash can leave the transform off the agent's
                // path.
                agent.updatePosition = true;
                agent.isStopped = false;
                agent.Warp(RoundManager.Instance.GetNavMeshPosition(transform.position));
                SetInvisible();
                SwitchToState(State.Retarget);
                return;
            }
            transform.position += lungeDirection * moveStep;
            if (lungeDirection != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(lungeDirection);
            }
            // A kill within 1.2 units is checked here every frame. It is backed up by
            // OnCollideWithPlayer, and hasHitPlayer stops a second kill in the same lunge.
            if (!hasHitPlayer && targetPlayer != null && !targetPlayer.isPlayerDead)
            {
                float dist = Vector3.Distance(transform.position, targetPlayer.transform.position);
                if (dist < 1.2f)
                {
                    HitPlayer(targetPlayer);
                }
            }
            if (lungeTimer <= 0f)
            {
                agent.updatePosition = true;
                agent.isStopped = false;
                agent.Warp(RoundManager.Instance.GetNavMeshPosition(transform.position));
                SetInvisible();
                SwitchToState(State.Retarget);
            }
        }

        private void HitPlayer(PlayerControllerB player)
        {
            hasHitPlayer = true;
            // Passes a launch force of five times the lunge direction, a true flag and a Mauling
            // cause to the game's KillPlayer.
            player.KillPlayer(lungeDirection * 5f, true, CauseOfDeath.Mauling);
            Plugin.Log.LogInfo("Koishi killed player " + player.playerUsername);
        }

        private void EnterRetarget()
        {
            // A three-second pause. Update counts it down and DoRetarget picks the next victim
            // once it expires.
            retargetTimer = 3f;
            agent.isStopped = true;
            SetInvisible();
            SetColliderEnabled(false);
        }

        private void DoRetarget()
        {
            if (retargetTimer <= 0f)
            {
                ChoosePlayerToHaunt();
                SwitchToState(State.Haunting);
            }
        }

        /// <summary>
        /// Gathers the inside AI nodes and the tagged outside nodes, then shuffles their indices
        /// with Fisher–Yates so the search starts from a random node. The first pass looks for 20
        /// to 50 units with line of sight to the camera. The second uses 20 to 100 units with line
        /// of sight. The last ignores sight and takes the node closest to 60 units. It returns a
        /// NavMesh-snapped point, or Vector3.zero if nothing fits.
        /// </summary>
        private Vector3 FindWarpPositionWithLOS(PlayerControllerB player)
        {
            GameObject[] insideNodes = allAINodes;
            GameObject[] outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            int insideCount = insideNodes != null ? insideNodes.Length : 0;
            int outsideCount = outsideNodes != null ? outsideNodes.Length : 0;
            int totalCount = insideCount + outsideCount;
            if (totalCount == 0) return Vector3.zero;

            GameObject[] nodes = new GameObject[totalCount];
            if (insideCount > 0)
                Array.Copy(insideNodes, 0, nodes, 0, insideCount);
            if (outsideCount > 0)
                Array.Copy(outsideNodes, 0, nodes, insideCount, outsideCount);

            int[] indices = new int[totalCount];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            for (int i = indices.Length - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = indices[i]; indices[i] = indices[j]; indices[j] = tmp;
            }

            float minWarpDist = 20f;
            float maxWarpDist = 50f;
            foreach (int idx in indices)
            {
                Vector3 nodePos = nodes[idx].transform.position;
                float dist = Vector3.Distance(nodePos, player.transform.position);
                if (dist < minWarpDist || dist > maxWarpDist) continue;
                bool hasLOS = !Physics.Linecast(nodePos + Vector3.up * 0.4f,
                    player.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
                if (!hasLOS) continue;
                return RoundManager.Instance.GetNavMeshPosition(nodePos);
            }

            // Mathf.Max(20, 20) is 20, so only the upper bound widens, from 50 to 100.
            float relaxedMin = Mathf.Max(minWarpDist, 20f);
            float relaxedMax = maxWarpDist * 2f;
            foreach (int idx in indices)
            {
                Vector3 nodePos = nodes[idx].transform.position;
                float dist = Vector3.Distance(nodePos, player.transform.position);
                if (dist < relaxedMin || dist > relaxedMax) continue;
                bool hasLOS = !Physics.Linecast(nodePos + Vector3.up * 0.4f,
                    player.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
                if (!hasLOS) continue;
                return RoundManager.Instance.GetNavMeshPosition(nodePos);
            }

            Vector3 bestNodeFallback = Vector3.zero;
            float bestDistDiff = float.MaxValue;
            foreach (int idx in indices)
            {
                Vector3 nodePos = nodes[idx].transform.position;
                float dist = Vector3.Distance(nodePos, player.transform.position);
                if (dist < relaxedMin || dist > relaxedMax) continue;
                // The midpoint is (20 + 100) / 2 = 60. A node at 55 units (diff 5) beats one at 80
                // (diff 20).
                float midpoint = (relaxedMin + relaxedMax) * 0.5f;
                float diff = Mathf.Abs(dist - midpoint);
                if (diff < bestDistDiff)
                {
                    bestDistDiff = diff;
                    bestNodeFallback = nodePos;
                }
            }
            if (bestNodeFallback != Vector3.zero)
            {
                Plugin.Log.LogInfo($"Koishi: warp fallback (no LOS), dist={Vector3.Distance(bestNodeFallback, player.transform.position):F0}m");
                return RoundManager.Instance.GetNavMeshPosition(bestNodeFallback);
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Speed is the distance moved since the last call divided by this frame's deltaTime. Three
        /// seconds below 0.5 units per second, with the agent not stopped, triggers a warp. Any
        /// faster frame or a stopped agent resets the count, so Alert and Retarget never count as
        /// stuck.
        /// </summary>
        private void CheckStuck()
        {
            float dist = Vector3.Distance(transform.position, lastPosition);
            float speed = dist / Time.deltaTime;
            if (speed < STUCK_CHECK_SPEED && !agent.isStopped)
            {
                stuckTimer += Time.deltaTime;
                if (stuckTimer >= STUCK_WARP_TIME)
                {
                    WarpPastObstacle();
                    stuckTimer = 0f;
                }
            }
            else
            {
                stuckTimer = 0f;
            }
            lastPosition = transform.position;
        }

        /// <summary>
        /// Picks the node nearest the victim among nodes that are closer to the victim than the
        /// current position and more than 3 units from it, so the warp always gains ground. If no
        /// node qualifies, it stays put.
        /// </summary>
        private void WarpPastObstacle()
        {
            if (targetPlayer == null) return;
            GameObject[] outsideNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
            int insideCount = allAINodes != null ? allAINodes.Length : 0;
            int outsideCount = outsideNodes != null ? outsideNodes.Length : 0;
            int totalCount = insideCount + outsideCount;
            if (totalCount == 0) return;
            GameObject[] nodes = new GameObject[totalCount];
            if (insideCount > 0)
                Array.Copy(allAINodes, 0, nodes, 0, insideCount);
            if (outsideCount > 0)
                Array.Copy(outsideNodes, 0, nodes, insideCount, outsideCount);
            float currentDist = Vector3.Distance(transform.position, targetPlayer.transform.position);
            Vector3 bestNode = Vector3.zero;
            float bestDist = float.MaxValue;
            foreach (var node in nodes)
            {
                Vector3 pos = node.transform.position;
                float dist = Vector3.Distance(pos, targetPlayer.transform.position);
                float currentDistToNode = Vector3.Distance(pos, transform.position);
                if (dist < currentDist && currentDistToNode > 3f && dist < bestDist)
                {
                    bestDist = dist;
                    bestNode = pos;
                }
            }
            if (bestNode != Vector3.zero)
            {
                agent.Warp(RoundManager.Instance.GetNavMeshPosition(bestNode));
                Plugin.Log.LogInfo($"Koishi: warped past obstacle, new dist to player={bestDist:F0}m");
            }
        }

        /// <summary>
        /// Only the machine whose local player is the target enables the renderers. Every other
        /// player sees nothing even while the lunge is happening.
        /// </summary>
        private void SetVisible()
        {
            bool isLocalTarget = targetPlayer != null && targetPlayer == GameNetworkManager.Instance.localPlayerController;
            if (skinnedMeshRenderers != null)
            {
                foreach (var smr in skinnedMeshRenderers)
                    smr.enabled = isLocalTarget;
            }
            if (meshRenderers != null)
            {
                foreach (var mr in meshRenderers)
                    mr.enabled = isLocalTarget;
            }
            Plugin.Log.LogInfo($"SetVisible: isLocalTarget={isLocalTarget}, skinned={skinnedMeshRenderers?.Length ?? 0}, mesh={meshRenderers?.Length ?? 0}");
        }

        private void SetInvisible()
        {
            if (skinnedMeshRenderers != null)
            {
                foreach (var smr in skinnedMeshRenderers)
                    smr.enabled = false;
            }
            if (meshRenderers != null)
            {
                foreach (var mr in meshRenderers)
                    mr.enabled = false;
            }
        }

        /// <summary>
        /// Only the first Collider on this object is toggled. It is enabled only in EnterLunge,
        /// which keeps OnCollideWithPlayer quiet in the other states.
        /// </summary>
        private void SetColliderEnabled(bool enabled)
        {
            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = enabled;
            }
        }

        private void SwitchToState(State newState)
        {
            // The base search is stopped when entering Alert, Chasing or Lunge. Haunting and
            // Retarget leave it alone.
            if (newState != State.Haunting && newState != State.Retarget)
            {
                StopSearch(currentSearch, true);
            }
            // The index is sent through the client RPC before the Enter method runs, so the Enter
            // method runs only on the machine that called SwitchToState.
            SwitchToBehaviourClientRpc((int)newState);
            switch (newState)
            {
                case State.Haunting:
                    EnterHaunting();
                    break;
                case State.Alert:
                    EnterAlert();
                    break;
                case State.Chasing:
                    EnterChasing();
                    break;
                case State.Lunge:
                    EnterLunge();
                    break;
                case State.Retarget:
                    EnterRetarget();
                    break;
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // Contact counts only during the lunge, only once, and only against the current
            // target.
            if (currentBehaviourStateIndex != (int)State.Lunge)
            {
                return;
            }
            if (hasHitPlayer)
            {
                return;
            }
            PlayerControllerB player = other.GetComponent<PlayerControllerB>();
            if (player != null && !player.isPlayerDead && player == targetPlayer)
            {
                HitPlayer(player);
            }
        }

        /// <summary>
        /// Each resource name maps to one field. A missing or failing resource leaves that field
        /// null, and the playback code falls back to fixed durations for it.
        /// </summary>
        private void LoadEmbeddedAudio()
        {
            alertSound = LoadOggFromResource("KoishiEnemy.Audio.alert.ogg", "KoishiAlert");
            alertShortSound = LoadOggFromResource("KoishiEnemy.Audio.alert_short.ogg", "KoishiAlertShort");
            chargeFootsteps = LoadOggFromResource("KoishiEnemy.Audio.charge.ogg", "KoishiCharge");
            attackSound = LoadOggFromResource("KoishiEnemy.Audio.attack.ogg", "KoishiAttack");
            chaseVoice = LoadOggFromResource("KoishiEnemy.Audio.koishi_part2.ogg", "KoishiChaseVoice");
            phonePickup = LoadOggFromResource("KoishiEnemy.Audio.phone_pickup.ogg", "KoishiPhonePickup");
            koishiPart1 = LoadOggFromResource("KoishiEnemy.Audio.koishi_part1.ogg", "KoishiPart1");
            if (alertSound != null) Plugin.Log.LogInfo($"Loaded alert sound: {alertSound.length:F2}s");
            if (alertShortSound != null) Plugin.Log.LogInfo($"Loaded alert short: {alertShortSound.length:F2}s");
            if (chargeFootsteps != null) Plugin.Log.LogInfo($"Loaded charge sound: {chargeFootsteps.length:F2}s");
            if (attackSound != null) Plugin.Log.LogInfo($"Loaded attack sound: {attackSound.length:F2}s");
            if (chaseVoice != null) Plugin.Log.LogInfo($"Loaded chase voice: {chaseVoice.length:F2}s");
            if (phonePickup != null) Plugin.Log.LogInfo($"Loaded phone pickup: {phonePickup.length:F2}s");
            if (koishiPart1 != null) Plugin.Log.LogInfo($"Loaded koishi part1: {koishiPart1.length:F2}s");
        }

        /// <summary>
        /// Copies the embedded Ogg stream to a temp file named after the clip, then loads it from
        /// there. It returns null when the resource does not exist.
        /// </summary>
        private static AudioClip LoadOggFromResource(string resourceName, string clipName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning("Embedded resource not found: " + resourceName);
                    return null;
                }
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                string tempPath = Path.Combine(Path.GetTempPath(), clipName + ".ogg");
                File.WriteAllBytes(tempPath, data);
                return LoadClipFromFile(tempPath, clipName);
            }
        }

        /// <summary>
        /// Waits in a loop until the request finishes, so Start does not return until every clip
        /// has been decoded or has failed.
        /// </summary>
        private static AudioClip LoadClipFromFile(string filePath, string clipName)
        {
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.OGGVORBIS);
            request.SendWebRequest();
            while (!request.isDone) { }
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogError("Failed to load audio " + clipName + ": " + request.error);
                return null;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            clip.name = clipName;
            return clip;
        }
    }
}
