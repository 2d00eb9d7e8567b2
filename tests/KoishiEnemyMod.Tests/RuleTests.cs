/*
 * Checks the rules KoishiAI keeps within its states, again through Round: which alert sequence
 * high fear plays, when an alert ends as a false alarm or a failed warp, how long a chase lasts,
 * whom a collision kills, what stops a lunge, and how fear weights the choice of target.
 */
using System.Linq;
using GameNetcodeStuff;
using KoishiEnemy;
using UnityEngine;
using Xunit;

namespace KoishiEnemyMod.Tests
{
    public class RuleTests
    {
        [Fact]
        public void HighFearRealAlertPlaysTheEnhancedSequence()
        {
            using (Round round = new Round(7))
            {
                // This is the plain alert of JobTests except for 10 turns instead of 0, and here
                // the enhanced sequence is expected.
                round.Player("Alice", Vector3.zero, 50f, 10, true);
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                round.Spawn(new Vector3(0f, 0f, 5f));

                Assert.True(round.RunUntilState(Round.CHASING, 600f));
                Assert.Contains("enhanced=True", round.Log);
                // The enhanced sequence is the short alert twice, then the phone pickup, the first
                // part and the chase voice, all through the HUD.
                Assert.Contains("HUD plays KoishiAlertShort\nHUD plays KoishiAlertShort\nHUD plays KoishiPhonePickup\nHUD plays KoishiPart1\nHUD plays KoishiChaseVoice\n", round.Log);
            }
        }

        [Fact]
        public void FalseAlarmResumesTheHauntAndAlertsReachOnlyTheLocalTarget()
        {
            using (Round round = new Round(8))
            {
                // Watcher, added first, is the local player but dead; Bob, calm and uninjured, is
                // the only living target.
                round.Player("Watcher", new Vector3(50f, 0f, 0f)).isPlayerDead = true;
                round.Player("Bob", Vector3.zero);
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, 5f));

                // The alert must end as a false alarm at walking speed, and no HUD sound may play
                // because the local player is not her target.
                Assert.True(round.RunUntil(() => round.Log.Contains("false alarm, resuming haunt"), 600f));
                Assert.Equal(Round.HAUNTING, koishi.currentBehaviourStateIndex);
                Assert.Equal(7f, koishi.agent.speed);
                Assert.DoesNotContain("HUD plays", round.Log);
            }
        }

        [Fact]
        public void RealAlertWithNoNodeInRangeEndsAsAFalseAlarm()
        {
            using (Round round = new Round(9))
            {
                round.Player("Alice", Vector3.zero, 50f, 10, true);
                // The nodes sit 10 m and 150 m from Alice and must both be rejected, so the warp
                // fails and no chase starts.
                round.Node("AINode", new Vector3(0f, 0f, 10f));
                round.Node("OutsideAINode", new Vector3(0f, 0f, 150f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, 5f));

                Assert.True(round.RunUntil(() => round.Log.Contains("warp failed"), 600f));
                Assert.Equal(Round.HAUNTING, koishi.currentBehaviourStateIndex);
                Assert.DoesNotContain("chase started", round.Log);
            }
        }

        [Fact]
        public void ChaseGivesUpAfterTwentySecondsOutOfReach()
        {
            using (Round round = new Round(10))
            {
                PlayerControllerB target = round.Player("Alice", Vector3.zero, 50f, 10, true);
                // The wall at z = 15 spans x -20 to 20 and hides the only node, where she also
                // spawns, from Alice; the fallback warp is 30 m away.
                round.Wall(new Vector3(0f, 1f, 15f), new Vector3(40f, 4f, 1f));
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                round.Spawn(new Vector3(0f, 0f, 30f));

                Assert.True(round.RunUntilState(Round.CHASING, 600f));
                Assert.Contains("warp fallback (no LOS), dist=30m", round.Log);
                float chaseStart = round.time;
                // With the wall keeping her out of reach, RETARGET must come 19.9 to 20.1 s after
                // the chase starts.
                Assert.True(round.RunUntilState(Round.RETARGET, 25f));
                Assert.InRange(round.time - chaseStart, 19.9f, 20.1f);
                Assert.Contains("chase timeout", round.Log);
                Assert.False(target.isPlayerDead);
            }
        }

        [Fact]
        public void CollisionKillsOnlyTheTargetAndOnlyDuringTheLunge()
        {
            using (Round round = new Round(11))
            {
                PlayerControllerB alice = round.Player("Alice", Vector3.zero, 50f, 10, true);
                PlayerControllerB bob = round.Player("Bob", new Vector3(3f, 0f, 0f), 50f, 10, true);
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, 5f));
                PlayerControllerB target = koishi.targetPlayer;
                // The target is random, so the other player is worked out from it.
                PlayerControllerB other = target == alice ? bob : alice;

                // Before the lunge, even touching the target kills no one; during the lunge, only
                // the target dies.
                koishi.OnCollideWithPlayer(target.GetComponent<Collider>());
                Assert.False(target.isPlayerDead);
                Assert.True(round.RunUntilState(Round.LUNGE, 600f));
                koishi.OnCollideWithPlayer(other.GetComponent<Collider>());
                Assert.False(other.isPlayerDead);
                koishi.OnCollideWithPlayer(target.GetComponent<Collider>());
                Assert.True(target.isPlayerDead);
                Assert.Equal(CauseOfDeath.Mauling, target.causeOfDeath);
            }
        }

        [Fact]
        public void WallAheadStopsTheLunge()
        {
            using (Round round = new Round(12))
            {
                PlayerControllerB target = round.Player("Alice", Vector3.zero, 50f, 10, true);
                round.Node("AINode", new Vector3(0f, 0f, 30f));
                // The wall spans y 0.3 to 1.0 and z 4.5 to 5.5 across x -2 to 2; she must stop
                // between z 5.5 and 7, on the far side from Alice.
                round.Wall(new Vector3(0f, 0.65f, 5f), new Vector3(4f, 0.7f, 1f));
                KoishiAI koishi = round.Spawn(new Vector3(0f, 0f, -5f));

                Assert.True(round.RunUntilState(Round.LUNGE, 600f));
                Assert.True(round.RunUntilState(Round.RETARGET, 1f));
                Assert.Contains("lunge hit wall", round.Log);
                Assert.InRange(koishi.transform.position.z, 5.5f, 7f);
                Assert.False(target.isPlayerDead);
            }
        }

        [Fact]
        public void FearMakesTheMoreFrightenedPlayerTheLikelierTarget()
        {
            using (Round round = new Round(13))
            {
                PlayerControllerB calm = round.Player("Calm", Vector3.zero);
                PlayerControllerB injured = round.Player("Injured", Vector3.zero, injured: true);
                PlayerControllerB turning = round.Player("Turning", Vector3.zero, turns: 200);
                PlayerControllerB insane = round.Player("Insane", Vector3.zero, 60f);

                // Over 400 seeded spawns, the counts must rise strictly from calm through injured
                // and 200 turns to 60 insanity, and a failure prints the counts.
                PlayerControllerB[] targets = Enumerable.Range(0, 400).Select(seed =>
                {
                    round.start.randomMapSeed = seed;
                    return round.Spawn(Vector3.zero).targetPlayer;
                }).ToArray();
                int[] picks = new[] { calm, injured, turning, insane }.Select(player => targets.Count(target => target == player)).ToArray();
                Assert.True(picks[0] < picks[1] && picks[1] < picks[2] && picks[2] < picks[3], string.Join(", ", picks));
            }
        }
    }
}
