using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    // The movement, perk and weapon cards after CardsATests, each through the plug-in on the stand-in game.
    public class CardsBTests : GameTest
    {
        static Vector2 Vel(Player p) => p.data.playerVel.velocity;
        static Vector2 Pos(Player p) => p.transform.position;
        static Transform Crate => GameObject.Find("Crate").transform;

        [Fact]
        public void FeatherfallJumpHeldInTheAirGlidesSteersWithDAndSDrops()
        {
            // Jumps and keeps jump (Space) held for a second; returns the height.
            float Glide(string card) { Fresh(card); Place(P0, -20, -9); Run(0.3f); Hold(P0, "Space"); Run(1f); return Pos(P0).y; }
            Assert.True(Glide("Borrowed Cover") < -9f);            // already landed
            Assert.True(Glide("Featherfall") > -7f);
            Assert.InRange(Vel(P0).y, -4.5f, -2f);
            Hold(P0, "D"); Run(0.3f);
            Assert.True(Vel(P0).x > 5f && Vel(P0).y > -4.5f);      // steers while still gliding
            Hold(P0, "S"); Run(0.15f);
            Assert.True(Vel(P0).y < -8f);                           // S folds the wings
        }

        [Fact]
        public void SkatingRinkSpeedBuildsPastARunCarriesAndSStops()
        {
            // Holds D on the floor, then lets go; returns the top speed and the speed half a second later.
            (float, float) Skate(string card)
            {
                Fresh(card); Place(P0, -30, -9); Run(0.2f);
                Hold(P0, "D"); Run(1.3f); float top = Vel(P0).x;
                Release(P0, "D"); Run(0.5f); return (top, Vel(P0).x);
            }
            var run = Skate("Borrowed Cover");
            var ice = Skate("Skating Rink");
            Assert.Equal(10f, run.Item1, 1);
            Assert.Equal(0f, run.Item2, 1);
            Assert.True(ice.Item1 > 20f);
            Assert.True(ice.Item2 > 0.9f * ice.Item1);   // glides on
            Hold(P0, "S"); Run(1f);
            Assert.True(Math.Abs(Vel(P0).x) < 0.5f);
        }

        [Fact]
        public void HeadroomSticksUnderTheCeilingAndToWallsClimbsAndFiringLetsGo()
        {
            // Jumps from the floor up under the middle platform; returns the height a second later.
            float Jump(string card) { Fresh(card); Place(P0, 0, -9); Run(0.3f); Tap(P0, "Space"); Run(1f); return Pos(P0).y; }
            Assert.True(Jump("Borrowed Cover") < -9f);
            Assert.True(Jump("Headroom") > -5f);
            float x = Pos(P0).x;
            Hold(P0, "D"); Run(0.3f); Release(P0, "D");
            Assert.True(Pos(P0).x > x + 1.5f && Pos(P0).y > -5f);
            Tap(P0, "fire"); Run(0.8f);
            Assert.True(Pos(P0).y < -9f);
            Place(P0, -30, -9); Run(0.3f);
            Hold(P0, "A"); Tap(P0, "Space"); Run(0.5f); Release(P0, "A");   // jumps into the left wall
            float y = Pos(P0).y;
            Hold(P0, "W"); Run(0.5f);
            Assert.True(Pos(P0).y > y + 3f && Pos(P0).x < -31f);          // and climbs it
        }

        [Fact]
        public void PassengerJumpFromAMovingCrateCarriesItsMomentum()
        {
            // Player 0 stands on the crate, player 1 shoots the crate away under it and player 0 jumps; returns the jump's sideways speed.
            float Leap(string card)
            {
                Fresh(card); Place(P0, 8, -7.5f); Place(P1, 13, -9); Run(0.3f);
                float x = Crate.position.x;
                Shoot(P1, -1, 0);
                Assert.True(Until(() => Crate.position.x < x - 0.2f, 1f));
                Tap(P0, "Space");
                return Vel(P0).x;
            }
            Assert.InRange(Leap("Borrowed Cover"), -1f, 1f);
            Assert.True(Leap("Passenger") < -10f);
        }

        [Fact]
        public void StiltsHoldWOnTheGroundRisesMovesSlowlyAndTheLegsCanBeShot()
        {
            Battle("Stilts");
            Place(P0, -4, -9); Place(P1, 4, -9); Run(0.3f);
            float floor = Pos(P0).y;
            Hold(P0, "W"); Run(0.2f);
            Assert.True(Pos(P0).y > floor + 2f);
            Hold(P0, "D"); Run(0.5f);
            Assert.InRange(Vel(P0).x, 1f, 3.5f);
            Release(P0, "D"); Run(0.2f);
            Shoot(P1, -1, 0); Run(0.5f);     // a shot at standing height passes under the body, through the legs
            Assert.Equal(45f, P0.data.health, 1);
        }

        [Fact]
        public void CatapultHoldingSBesideTheCrateThrowsItAfterNineTenthsOfASecond()
        {
            Battle("Catapult");
            Place(P0, 6.5f, -9); Run(0.3f);
            Vector2 at = Crate.position;
            Hold(P0, "S"); Run(0.7f);
            Assert.Equal(at, (Vector2)Crate.position);
            Run(0.3f);
            Assert.True(Crate.position.x > at.x + 3f && Crate.position.y > at.y + 1f);
        }

        [Fact]
        public void PlungeDivesOnADaggerBlocksShotsFromBelowBlastsOnLandingAndCoolsDown()
        {
            Battle("Plunge");
            Place(P0, -15, 8); Place(P1, -15, -9); Run(0.2f);
            Hold(P0, "S"); Run(Frame);
            Assert.True(Vel(P0).y <= -55f);
            Shoot(P1, 0, 1); Run(0.6f);
            Release(P0, "S");
            Assert.Equal(100f, P0.data.health);             // the blade took the shot from below
            Assert.Equal(72.5f, P1.data.health, 1);         // the dagger: 50 % of a bullet
            Place(P0, -15, 8); Run(0.2f); Hold(P0, "S"); Run(0.1f); Release(P0, "S");
            Assert.True(Vel(P0).y > -20f);                  // cooling down
            Run(8f);
            Place(P0, -15, 8); Place(P1, -13, -9); Run(0.2f);
            Hold(P0, "S"); Run(0.6f);
            Assert.Equal(28.5f, P1.data.health, 1);         // beside the path, caught by the landing blast
        }

        [Fact]
        public void HandshakeTouchingTradesOneCardEachWayOncePerThreeSeconds()
        {
            Battle("Handshake", "Featherfall");
            Loader.Give(P0, "Stilts");
            Place(P0, 0, -9); Place(P1, 1, -9); Run(0.5f);
            Assert.True(Holds(P0, "Handshake") && Holds(P0, "Featherfall") && !Holds(P0, "Stilts"));
            Assert.True(Holds(P1, "Stilts") && !Holds(P1, "Featherfall"));
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "CGC_FloatingLabel"));   // each shows the card it got
            Run(2f);
            Assert.True(Holds(P1, "Stilts"));
            Run(1f);                                        // still touching: the next handshake trades back
            Assert.True(Holds(P0, "Stilts") && Holds(P1, "Featherfall"));
        }

        [Fact]
        public void HeavyCrownTheHealthiestIsKnockedLessWalksSlowerAndJumpsLower()
        {
            Battle("Heavy Crown");
            Place(P0, -20, -9); Place(P1, -12, -9); Run(0.2f);
            Shoot(P0, 1, 0); Until(() => P1.data.health < 100f, 1f);
            float plain = Vel(P1).magnitude;
            Run(1f);
            Hold(P0, "right"); Hold(P1, "right"); Run(0.5f);
            Assert.Equal(0.8f * Vel(P1).x, Vel(P0).x, 1);   // player 0 is the healthiest
            Release(P0, "right"); Release(P1, "right"); Run(0.3f);
            Hold(P0, "jump"); Hold(P1, "jump"); Run(Frame);
            Assert.Equal(0.75f * Vel(P1).y, Vel(P0).y, 1);
            Release(P0, "jump"); Release(P1, "jump"); Run(1.5f);
            Shoot(P1, -1, 0); Until(() => P0.data.health < 100f, 1f);
            Assert.InRange(Vel(P0).magnitude, 0.4f * plain, 0.6f * plain);
        }

        [Fact]
        public void FrictionlessTrailKeepsOthersSlidingUntilTheyLeaveIt()
        {
            // Player 0 walks a trail, then player 1 runs onto it and lets go; returns player 1's speed 0.4 s later.
            float Slide(string card)
            {
                Fresh(card); Place(P0, -12, -9); Place(P1, 6, -9); Run(0.2f);
                Hold(P0, "D"); Run(1f); Release(P0, "D"); Place(P0, 25, -9);
                Hold(P1, "left"); Run(0.9f); Release(P1, "left"); Run(0.4f);
                return Vel(P1).x;
            }
            Assert.Equal(0f, Slide("Borrowed Cover"), 1);
            Assert.True(Slide("Frictionless") < -6f);
        }

        [Fact]
        public void VacuumChamberShotLeavesATunnelForFiveSecondsThatCarriesYouAndTheCrate()
        {
            Battle("Vacuum Chamber");
            Place(P0, -20, -9); Place(P1, 0, 0); Run(0.3f);
            Shoot(P0, 1, 0); Hold(P0, "D"); Run(0.2f); Release(P0, "D"); Run(0.3f);
            Assert.True(Vel(P0).x > 30f);                   // carried at the bullet's speed
            Run(1f);
            Place(P0, 0, -9); Run(0.3f);
            float x = Crate.position.x;
            Shoot(P0, 1, 0.15f); Run(0.5f);                 // just over the crate
            Assert.True(Crate.position.x > x + 1.5f);
            Run(5f);
            Place(P0, 0, -9); Hold(P0, "D"); Run(0.2f); Release(P0, "D"); Run(0.3f);
            Assert.True(Vel(P0).x < 1f);                    // the tunnel is gone
        }

        [Fact]
        public void LastWordLastRoundGainsFortyPercentPerMissAndAHitResets()
        {
            Battle("Last Word", "Borrowed Cover");
            Place(P0, -5, -9); Place(P1, 5, -9); Run(0.3f);
            // Fires the magazine's last round into the ceiling and returns its damage multiplier.
            float Last() { Shoot(P0, 0, 1); return UnityEngine.Object.FindObjectsOfType<ProjectileHit>().Single(h => h.ownPlayer == P0).dealDamageMultiplierr; }
            Shoot(P0, 0, 1); Run(0.4f); Shoot(P0, 0, 1); Run(1.2f);   // two misses
            Assert.Equal(1.8f, Last(), 3);
            Run(2f);                                                  // reloaded
            Shoot(P0, 1, 0.05f); Run(0.4f);                           // a hit, not boosted
            Assert.Equal(45f, P1.data.health, 1);
            Shoot(P0, 0, 1); Run(1.2f);                               // one miss since
            Assert.Equal(1.4f, Last(), 3);
        }

        [Fact]
        public void UnfinishedBusinessAfterDeathSteersTheCrateIntoAnOpponent()
        {
            World.Join(); World.Join(); World.Join();
            CardChoice.Picks[0] = "Unfinished Business"; CardChoice.Picks[1] = "Last Word"; CardChoice.Picks[2] = "Last Word";
            World.ReadyAll();
            Until(() => GameManager.instance.battleOngoing, 10f);
            Player p2 = Loader.Player(2);
            Place(P0, 5, -9); Place(P1, 14, -9); Place(p2, 1, -9); Run(0.3f);
            Shoot(p2, 1, 0); Run(0.4f); Shoot(p2, 1, 0); Run(0.2f);
            Assert.True(P0.data.dead);
            Run(0.5f);
            Hold(P0, "right"); Run(1f);
            Assert.True(P1.data.health <= 45.5f);
            Assert.True(Pos(P1).x > 15f);                   // thrown back
        }

        [Fact]
        public void DanceDanceWhileSIsHeldEachArrowPressedOnTheBeatHealsAndAStreakHealsMore()
        {
            Battle("Dance Dance");
            Place(P0, -4, -9); Place(P1, 4, -9); Run(0.2f);
            Shoot(P1, -1, 0); Run(0.5f);
            var heals = new List<float>();
            var states = (IDictionary)Traverse.Create(AccessTools.TypeByName("JaldaVia.Extras.Dance")).Field("States").GetValue();
            // Presses the direction of each arrow as it lands (A, W, D for left, up, right), for the given time.
            void Dance(float seconds)
            {
                string[] keys = { "A", "W", "D" };
                for (int f = (int)(seconds / Frame); f > 0; f--)
                {
                    Run(Frame);
                    var arrow = ((IList)Traverse.Create(states[0]).Field("Arrows").GetValue()).Cast<object>()
                        .FirstOrDefault(a => Math.Abs(Traverse.Create(a).Field("Arrives").GetValue<float>() - Time.time) < Frame / 2f);
                    if (arrow == null) continue;
                    float before = P0.data.health;
                    Tap(P0, keys[Traverse.Create(arrow).Field("Dir").GetValue<int>()]);
                    heals.Add(P0.data.health - before);
                }
            }
            Dance(2f);
            Assert.True(heals.Count >= 2);
            Assert.All(heals, h => Assert.Equal(0f, h));     // not dancing without S
            heals.Clear();
            Hold(P0, "S"); Dance(3f);
            Assert.True(heals.Count >= 3 && heals[0] > 0f);
            Assert.True(heals[1] > heals[0] && heals[2] > heals[1]);
        }
    }
}
