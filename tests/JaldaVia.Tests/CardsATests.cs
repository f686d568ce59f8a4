using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    // The first movement, perk and weapon cards, each through the plug-in on the stand-in game.
    public class CardsATests : GameTest
    {
        static float Speed(Player p) => p.data.playerVel.velocity.magnitude;
        static int Count(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        [Fact]
        public void BlackHoleRoundSwallowsBulletsDragsAndSlams()
        {
            // Both fire at once; returns player 0's health, player 1's health and how fast player 1 moved before it was hit.
            (float, float, float) Duel(string card)
            {
                Fresh(card);
                Place(P0, -3, -9); Place(P1, 3, -9); Aim(P0, 1, 0.1f); Aim(P1, -1, 0); Run(0.3f);
                Hold(P0, "fire"); Hold(P1, "fire"); Run(Frame); Release(P0, "fire"); Release(P1, "fire");
                float drift = 0f;
                for (int i = 0; i < 30; i++) { if (P1.data.health == 100f) drift = Mathf.Max(drift, Speed(P1)); Run(Frame); }
                return (P0.data.health, P1.data.health, drift);
            }
            var plain = Duel("Borrowed Cover");
            var hole = Duel("Black Hole Round");
            Assert.True(plain.Item1 < 100f);
            Assert.Equal(100f, hole.Item1);             // player 1's bullet went into the hole
            Assert.Equal(0f, plain.Item3);
            Assert.True(hole.Item3 > 0.5f);              // dragged before the hit
            Assert.True(hole.Item2 < plain.Item2 - 10f); // and slammed on top of it
        }

        [Fact]
        public void PaintballPaintsCurvesAndWashesOffOnBlock()
        {
            Battle("Paintball");
            Place(P0, -12, -9); Place(P1, -5, -9); Run(0.2f);
            int own = P1.colorID();
            Aim(P0, -1, 0); Hold(P0, "fire"); Run(0.5f); Release(P0, "fire");
            Assert.Equal(7 - 4, Ammo(P0));                           // seven rounds, four fired in half a second
            Run(0.2f); Shoot(P0, 1, 0); Run(0.3f);
            Assert.Equal(P0.colorID(), P1.colorID());                // painted
            Assert.Equal(100f - 55f * 0.55f, P1.data.health, 3);     // 45 % less damage

            // A shot aimed well over the painted enemy bends down towards it; once washed it flies straight.
            float Heading()
            {
                var old = UnityEngine.Object.FindObjectsOfType<MoveTransform>();
                Run(0.5f); Shoot(P0, 0.5f, 1f); Run(0.15f);
                Vector3 v = UnityEngine.Object.FindObjectsOfType<MoveTransform>().Except(old).Single().velocity;
                return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
            }
            float painted = Heading();
            Tap(P1, "block");
            Run(0.2f);
            Assert.Equal(own, P1.colorID());
            Assert.True(Heading() > painted + 5f);
        }

        [Fact]
        public void BlackPowderTrailLastsSixSecondsAndAnotherBulletIgnitesIt()
        {
            Battle("Black Powder");
            Place(P0, -8, -9); Place(P1, 20, -9); Run(0.2f);
            Shoot(P0, 1, 0); Run(0.5f);                 // the shot falls to the floor short of player 1
            int clouds = Count("CGC_Powder");
            Assert.True(clouds > 5);
            Place(P1, -2, -9); Run(0.2f);               // player 1 steps into the trail and fires along it
            Shoot(P1, -1, 0); Run(0.3f);
            Assert.Equal(0, Count("CGC_Powder"));       // the whole trail went up
            Assert.True(P1.data.health < 100f);         // burning beside player 1

            Run(3f);
            Shoot(P0, 1, 0.02f); Run(5.5f);
            Assert.True(Count("CGC_Powder") > 0);
            Run(1f);
            Assert.Equal(0, Count("CGC_Powder"));
        }

        [Fact]
        public void WreckingBallFlingsOutHitsAndBlocksShots()
        {
            Battle("Wrecking Ball");
            Place(P0, -3, -9); Place(P1, 3, -9); Aim(P0, 1, 0); Run(0.5f);
            Transform ball = GameObject.Find("CGC_WreckingBall").transform.Find("ball");
            float Reach() => Vector2.Distance(ball.position, P0.transform.position);
            Shoot(P1, -1, 0); Run(0.3f);
            Assert.Equal(100f, P0.data.health);         // the hanging ball took player 1's shot
            Assert.InRange(Reach(), 2f, 2.8f);
            Tap(P0, "fire"); Run(0.3f);
            Assert.True(P1.data.health < 100f);         // the flung ball hit
            Assert.Equal(3, Ammo(P0));                  // and no bullet was fired
            Assert.True(Reach() > 4f);
            Run(1.5f);
            Assert.InRange(Reach(), 2f, 2.8f);          // reeled back in after a second out
        }

        [Fact]
        public void BipolarTwinMirrorsInputOnYourTeamAndDiesWithYou()
        {
            Battle("Bipolar");
            Loader.Give(P0, "Counterweight");
            Aim(P0, -1, 0); Run(1f);                     // the twin appears behind the aim, on player 0's right
            Player twin = PlayerManager.instance.players.Single(p => p != P0 && p != P1);
            Assert.Equal(P0.teamID, twin.teamID);
            Assert.True(Holds(twin, "Counterweight") && !Holds(twin, "Bipolar"));   // your cards, but for Bipolar
            Assert.False(twin.data.dead);
            float x = twin.transform.position.x;
            Hold(P0, "right"); Run(0.3f); Release(P0, "right");
            Assert.True(twin.transform.position.x > x + 2f);
            Hold(P0, "jump"); Run(0.2f); Release(P0, "jump");
            Assert.True(twin.data.playerVel.velocity.y > 5f);
            Run(1f);
            Tap(P0, "block");
            Assert.True(twin.data.block.IsBlocking());
            Tap(P0, "fire");
            Assert.Equal(2, Ammo(twin));

            for (int i = 0; i < 2; i++)                  // player 1 shoots player 0 twice, from the side away from the twin
            {
                float side = Mathf.Sign(P0.transform.position.x - twin.transform.position.x);
                Place(P1, P0.transform.position.x + side * 4f, -9); Run(0.4f);
                Shoot(P1, -side, 0); Run(0.5f);
            }
            Assert.True(Until(() => P0.data.dead, 1f));
            Assert.True(Until(() => !twin || twin.data.dead, 1f));
        }

        [Fact]
        public void PorcupineHitsLeaveShardsThatTheNextBlockFires()
        {
            Battle("Porcupine Principle");
            Place(P0, -4, -9); Place(P1, 4, -9); Run(0.2f);
            Shoot(P1, -1, 0); Run(0.3f);
            Assert.Equal(1, P0.GetComponentsInChildren<Transform>().Count(t => t.name == "CGC_Quill"));
            // Player 1 jumps right over player 0, who blocks: the one shard flies straight up into it.
            Place(P1, P0.transform.position.x, -9); Hold(P1, "jump"); Run(0.15f);
            Tap(P0, "block"); Run(0.2f);
            Assert.InRange(P1.data.health, 91.9f, 92.1f);  // 8 % of its max health
            Assert.Equal(0, P0.GetComponentsInChildren<Transform>().Count(t => t.name == "CGC_Quill"));
        }

        [Fact]
        public void BorrowedCoverBlockOnGroundRaisesAWallForTwoSeconds()
        {
            Battle("Borrowed Cover");
            Place(P0, -4, -9); Place(P1, 4, -9); Aim(P0, 1, 0); Run(0.2f);
            Tap(P0, "block"); Run(0.5f);
            Shoot(P1, -1, 0); Run(0.3f);
            Assert.Equal(100f, P0.data.health);         // the wall stopped it
            Run(1.5f);
            Shoot(P1, -1, 0); Run(0.3f);
            Assert.True(P0.data.health < 100f);         // gone after two seconds

            Run(4f); Hold(P0, "jump"); Run(0.2f);       // blocking in the air raises nothing
            Tap(P0, "block");
            Assert.Null(GameObject.Find("CGC_TempWall"));
        }

        [Fact]
        public void CounterweightAbsorbsKnockbackSlowsAndLiftsTheNextJump()
        {
            // Player 1 shoots player 0, who then jumps; returns the knock, the speed stat while storing and the jump's height.
            (float, float, float) Knock(string card)
            {
                Fresh(card);
                Place(P0, -4, -9); Place(P1, 4, -9); Run(0.2f);
                Shoot(P1, -1, 0);
                Until(() => P0.data.health < 100f, 1f);
                float knock = Speed(P0);
                Run(0.5f);
                float slow = P0.data.stats.movementSpeed;
                float floor = P0.transform.position.y, top = floor;
                Hold(P0, "jump");
                for (int i = 0; i < 60; i++) { Run(Frame); top = Mathf.Max(top, P0.transform.position.y); }
                return (knock, slow, top - floor);
            }
            var plain = Knock("Borrowed Cover");
            var cw = Knock("Counterweight");
            Assert.InRange(cw.Item1, plain.Item1 * 0.55f, plain.Item1 * 0.65f);  // 40 % absorbed
            Assert.Equal(1f, plain.Item2);
            Assert.True(cw.Item2 < 1f);
            Assert.True(cw.Item3 > plain.Item3 * 1.05f);
            Assert.Equal(1f, P0.data.stats.movementSpeed, 3);                   // spent on the jump
        }

        [Fact]
        public void PickpocketTakesOneRoundPerPassEveryThreeSeconds()
        {
            Battle("Pickpocket");
            Place(P0, -4, -9); Place(P1, 2, -9); Run(0.2f);
            Shoot(P0, 0, 1);
            Hold(P0, "right"); Run(1f); Release(P0, "right");     // walks through player 1
            Assert.Equal(3, Ammo(P0));
            Assert.Equal(2, Ammo(P1));
            Shoot(P0, 0, 1);
            Hold(P0, "left"); Run(1f); Release(P0, "left");       // back again within three seconds
            Assert.Equal(2, Ammo(P0));
            Assert.Equal(2, Ammo(P1));
            Run(3f);                                               // both magazines refill meanwhile
            Shoot(P1, 0, 1); Run(0.35f); Shoot(P1, 0, 1); Shoot(P0, 0, 1);
            Hold(P0, "right"); Run(1f); Release(P0, "right");     // later, but never player 1's last round
            Assert.Equal(2, Ammo(P0));
            Assert.Equal(1, Ammo(P1));
        }

        [Fact]
        public void ReversePickpocketLeavesADudThatKicksBack()
        {
            Battle("Reverse Pickpocket");
            Place(P0, -4, -9); Place(P1, 2, -9); Run(0.2f);
            Hold(P0, "right"); Run(1f); Release(P0, "right");     // walks through player 1
            Place(P0, -4, -9); Run(0.3f);
            Shoot(P1, -1, 0);
            Assert.True(P1.data.playerVel.velocity.x > 20f);      // the dud kicks against the aim
            Run(0.3f);
            Assert.Equal(100f, P0.data.health);
            Assert.Equal(2, Ammo(P1));
            Run(0.5f); Shoot(P1, -1, 0); Run(0.3f);
            Assert.True(P0.data.health < 100f);                   // only the next shot
        }

        [Fact]
        public void MovingDaySlidesUpTheWallAndRoundTheCorner()
        {
            Battle("Moving Day");
            Place(P0, -32.3f, -9); Run(0.3f);
            Tap(P0, "block"); Run(1f);
            Assert.True(P0.transform.position.y > 0f);             // up the wall
            Assert.InRange(P0.transform.position.x, -32.5f, -32f);
            Run(1f);
            Assert.True(P0.transform.position.x > -31f);           // along the ceiling
            Assert.True(P0.transform.position.y > 20f);
        }

        [Fact]
        public void ReloadRelayEjectsAMagazineThatFinishesTheReloadWhenCaught()
        {
            // Empties the magazine facing right and walks left to where the magazine lands; returns the ammo 1.1 s on (the reload takes 1.5 s).
            int Caught(string card)
            {
                Fresh(card);
                Place(P0, 0, -9); Aim(P0, 0.2f, 1f); Run(0.2f);
                Hold(P0, "fire"); Until(() => Ammo(P0) == 0, 1.5f); Release(P0, "fire");
                Hold(P0, "left"); Run(0.65f); Release(P0, "left"); Run(0.45f);
                return Ammo(P0);
            }
            Assert.Equal(0, Caught("Borrowed Cover"));
            Assert.Equal(3, Caught("Reload Relay"));
        }

        [Fact]
        public void HostileArchitectureBuildsABridgeBetweenTwoMarks()
        {
            Battle("Hostile Architecture");
            Place(P0, -20, -9); Run(0.2f);
            Shoot(P0, -1, 0.3f); Run(0.5f);
            Shoot(P0, 1, -0.5f); Run(0.5f);
            Place(P1, -25, 0); Run(0.2f);
            Tap(P0, "block"); Run(1f);
            Assert.True(P1.data.isGrounded);
            Assert.True(P1.transform.position.y > -8f);            // stands on the bridge, not the floor
            Run(4f);
            Assert.True(P1.transform.position.y < -9f);            // it lasts four seconds
        }

        [Fact]
        public void HotPotatoSticksABombThatPassesOnTouchAndBlowsAfterFiveSeconds()
        {
            Battle("Hot Potato");                                    // a fresh magazine counts as reloaded
            Place(P0, -4, -9); Place(P1, 4, -9); Run(0.2f);
            Shoot(P0, 1, 0);
            Assert.True(Until(() => GameObject.Find("CGC_Potato"), 0.5f));
            GameObject bomb = GameObject.Find("CGC_Potato");
            Run(Frame);
            Assert.InRange(bomb.transform.position.x, 3.5f, 4.5f); // stuck on player 1
            Run(0.5f);
            Place(P1, -3.5f, -9); Run(0.1f);
            Place(P1, 4, -9); Run(0.1f);
            Assert.InRange(bomb.transform.position.x, -4.5f, -3.5f); // passed to player 0
            Run(4.1f);
            Assert.False(P0.data.dead);
            Assert.True(Until(() => P0.data.dead, 0.4f));
            Assert.False(P1.data.dead);
        }
    }
}
