/*
 * Runs the mod end to end through Round. Each test builds players, nodes and walls, spawns Koishi
 * from the level the plug-in filled, then steps her at 0.02 s and checks state indices, positions,
 * speeds, audio and the captured log. The tests follow her states in order: loading and spawning,
 * the haunt, the alert and warp, the chase and lunge, retargeting, and the idle end once every
 * player is dead.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using KoishiEnemy;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace KoishiEnemyMod.Tests
{
    public class JobTests
    {
        [Fact]
        public void LoadAddsKoishiToEveryLevelOnce()
        {
            // The scene is loaded twice, and each level must still hold exactly one enemy, so a
            // repeated load must not add Koishi again.
            using (Round round = new Round(1))
            {
                SelectableLevel[] levels = { round.level, ScriptableObject.CreateInstance<SelectableLevel>() };
                round.start.levels = levels;
                SceneManager.LoadScene("SampleSceneRelay");
                SceneManager.LoadScene("SampleSceneRelay");
                Assert.NotNull(Plugin.Log);
                foreach (SelectableLevel level in levels)
                {
                    // The prefab's own KoishiAI must refer to this same EnemyType object, not an
                    // equal one.
                    EnemyType koishiType = Assert.Single(level.Enemies).enemyType;
                    Assert.Equal("Koishi", koishiType.enemyName);
                    Assert.Same(koishiType, koishiType.enemyPrefab.GetComponent<KoishiAI>().enemyType);
                }

                SelectableLevel untouched = ScriptableObject.CreateInstance<SelectableLevel>();
                round.start.levels = new[] { untouched };
                // With no StartOfRound instance and the MainMenu scene, the fresh level must stay
                // empty.
                StartOfRound.Instance = null;
                SceneManager.LoadScene("MainMenu");
                Assert.Empty(untouched.Enemies);
            }
        }

        [Fact]
        public void SpawnLoadsHerSoundsHidesHerAndHauntsALivingPlayer()
        {
            using (Round round = new Round(2))
            {
                // Dead and Away have the highest fear inputs (90 insanity, 50 turns, injured), yet
                // only Alive is eligible.
                round.Player("Dead", new Vector3(5f, 0f, 0f), 90f, 50, true).isPlayerDead = true;
                round.Player("Away", new Vector3(-5f, 0f, 0f), 90f, 50, true).isPlayerControlled = false;
                PlayerControllerB alive = round.Player("Alive", Vector3.zero);
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, -10f));

                AudioClip[] clips = { koishi.alertSound, koishi.alertShortSound, koishi.phonePickup, koishi.koishiPart1, koishi.chaseVoice, koishi.chargeFootsteps, koishi.attackSound };
                // Lengths are rounded to two decimals, so these checks pin the loaded clips; the
                // log reports the alert clip as 8.50s.
                Assert.Equal(new[] { 8.5, 1, 0.5, 3, 3, 1, 1 }, clips.Select(clip => Math.Round(clip.length, 2)));
                Assert.Contains("Loaded alert sound: 8.50s", round.Log);
                Assert.False(Assert.Single(koishi.meshRenderers).enabled);
                // She spawns with her one renderer off, and across 20 map seeds every respawn must
                // still target Alive.
                Assert.All(Enumerable.Range(0, 20), seed =>
                {
                    round.start.randomMapSeed = seed;
                    Assert.Same(alive, round.Spawn(Vector3.zero).targetPlayer);
                });
            }
        }

        [Fact]
        public void HauntWalksAtSevenAndWarpsPastAWallToTheNodeNearestTheTarget()
        {
            using (Round round = new Round(3))
            {
                round.Player("Alice", Vector3.zero);
                round.Wall(new Vector3(-20f, 1f, 0f), new Vector3(1f, 4f, 10f));
                round.Node("AINode", new Vector3(-6f, 0f, 4f));
                round.Node("OutsideAINode", new Vector3(-12f, 0f, 0f));
                round.Node("AINode", new Vector3(-40f, 0f, 0f));
                KoishiAI koishi = round.Spawn(new Vector3(-30f, 0f, 0f));

                // A predicate that is never true just runs one second, about 50 steps; at 7 m/s
                // from x = -30 toward Alice at the origin, she should be near x = -23.
                round.RunUntil(() => false, 1f);
                Assert.Equal(7f, koishi.agent.speed);
                Assert.InRange(koishi.transform.position.x, -23.2f, -22.8f);
                // The wall spans x -20.5 to -19.5 and z -5 to 5, between her and Alice.
                Assert.True(round.RunUntil(() => koishi.transform.position.x > -19f, 5f));
                // The node at (-6, 0, 4) is nearest Alice at about 7.2 m, ahead of the outside
                // node at 12 m and the far node at 40 m. round.time is cumulative, so 4.3 to 4.5 s
                // counts from the spawn.
                Assert.Equal(new Vector3(-6f, 0f, 4f), koishi.transform.position);
                Assert.InRange(round.time, 4.3f, 4.5f);
            }
        }

        [Fact]
        public void RealAlertCallsTheLocalTargetThenWarpsIntoHerSightAndChasesWhereSheIsOwned()
        {
            using (Round round = new Round(4))
            {
                round.Player("Alice", Vector3.zero, 50f, 0, true);
                round.Node("AINode", new Vector3(0f, 0f, 10f));
                round.Node("OutsideAINode", new Vector3(35f, 0f, 0f));
                round.Wall(new Vector3(25f, 1f, 0f), new Vector3(1f, 4f, 10f));
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, 5f));

                // Alice has high fear but 0 turns. The warp must land on the 30 m node, not the 10
                // m node or the outside node behind the wall at x = 25.
                Assert.True(round.RunUntilState(Round.CHASING, 600f));
                Assert.Equal(new Vector3(0f, 0f, 30f), koishi.transform.position);
                Assert.Equal(20f, koishi.agent.speed);
                // Alice, the first player, is the local player, so the alerts play through the
                // HUD's audio and the charge plays on Koishi's clone.
                Assert.Contains("HUD plays KoishiAlert\nHUD plays KoishiChaseVoice\nKoishi(Clone) plays KoishiCharge\n", round.Log);

                // Spawn replaces round.koishi, so from here RunUntil steps only this copy, which
                // is not the owner and gets no target.
                KoishiAI remote = round.Spawn(new Vector3(0f, 0f, 5f), false);
                Assert.Null(remote.targetPlayer);
                remote.SwitchToBehaviourClientRpc(Round.ALERT);
                int logLength = round.Log.Length;
                // Forced into ALERT, the copy must neither leave that state nor log anything for
                // 30 s.
                Assert.False(round.RunUntil(() => remote.currentBehaviourStateIndex != Round.ALERT, 30f));
                Assert.Equal(logLength, round.Log.Length);
            }
        }

        [Fact]
        public void ChaseLungesWithinTenMetresShowsHerToTheLocalTargetAndKills()
        {
            using (Round round = new Round(5))
            {
                PlayerControllerB target = round.Player("Alice", Vector3.zero, 50f, 10, true);
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, 5f));

                Assert.True(round.RunUntilState(Round.LUNGE, 600f));
                Assert.InRange(Vector3.Distance(koishi.transform.position, target.transform.position), 9f, 10f);
                Assert.True(Assert.Single(koishi.meshRenderers).enabled);
                Assert.True(koishi.GetComponent<Collider>().enabled);
                // The attack sound must come just before the lunge line, which the stub logger
                // writes under the plug-in's name.
                Assert.EndsWith("plays KoishiAttack\n[Info: KoishiEnemyMod] Koishi: LUNGE!\n", round.Log);
                Assert.True(round.RunUntil(() => target.isPlayerDead, 1f));
                Assert.Equal(CauseOfDeath.Mauling, target.causeOfDeath);
            }
        }

        [Fact]
        public void RetargetHauntsTheNextLivingPlayerThreeSecondsAfterTheLungeAndNothingRunsOnceAllAreDead()
        {
            using (Round round = new Round(6))
            {
                round.Player("Alice", Vector3.zero, 50f, 10, true);
                round.Player("Bob", new Vector3(3f, 0f, 0f), 40f, 10, true);
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, 5f));
                // Both players have 10 turns, are injured and have close insanity, so either may
                // be the first target.
                PlayerControllerB first = koishi.targetPlayer;

                Assert.True(round.RunUntil(() => first.isPlayerDead, 600f));
                Assert.True(round.RunUntilState(Round.RETARGET, 1f));
                // HAUNTING must follow RETARGET by 3 to 3.25 s, which allows for one 0.2 s AI
                // interval and a step.
                float lungeEnd = round.time;
                Assert.True(round.RunUntilState(Round.HAUNTING, 4f));
                Assert.InRange(round.time - lungeEnd, 3f, 3.25f);
                PlayerControllerB second = koishi.targetPlayer;
                Assert.NotSame(first, second);

                // After the second death, KillPlayer sets allPlayersDead; she must then stay in
                // LUNGE for 30 s with nothing logged.
                Assert.True(round.RunUntil(() => second.isPlayerDead, 600f));
                int logLength = round.Log.Length;
                Assert.False(round.RunUntil(() => koishi.currentBehaviourStateIndex != Round.LUNGE, 30f));
                Assert.Equal(logLength, round.Log.Length);
            }
        }
    }
}
