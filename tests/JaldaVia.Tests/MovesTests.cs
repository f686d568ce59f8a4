using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    // The moves (Bullet Rider, Kinetic Hammer, Katana, Kickflip, Contact Sport, the hammer hit's show)
    // and what the damage patch hands on (perks, bonuses, Plunge), through the plug-ins on the stand-in game.
    public class MovesTests : GameTest
    {
        static Vector2 Vel(Player p) => p.data.playerVel.velocity;
        static MoveTransform[] Rounds(Player owner) =>
            UnityEngine.Object.FindObjectsOfType<MoveTransform>().Where(m => m.GetComponent<ProjectileHit>()?.ownPlayer == owner).ToArray();
        // How many times the plug-in's sound cue CGC_<name> has been played.
        static int Heard(string name) =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().Sum(s => s.Played.Count(c => c != null && c.name == "CGC_" + name));

        // A hit on the victim credited to a player, as the game's bullets, blasts and blades land it.
        static void Hit(Player victim, Player from, float damage, Vector2 dir) =>
            victim.data.healthHandler.CallTakeDamage(dir.normalized * damage, victim.transform.position, null, from);

        [Fact]
        public void BulletRiderRidesTheFirstBulletAndDismountsWithItsMomentum()
        {
            Battle("Bullet Rider");
            Place(P0, -12, -9); Place(P1, 14, -9); Aim(P0, 1, 0.4f); Run(0.3f);
            Hold(P0, "Space"); Hold(P0, "fire"); Run(Frame); Release(P0, "fire");
            Run(0.3f);
            MoveTransform ridden = Rounds(P0).First();
            Vector2 seat = (Vector2)(ridden.transform.position - P0.transform.position);
            Assert.InRange(seat.x, -0.5f, 0.5f);            // carried along on top of the bullet
            Assert.InRange(seat.y, -1.3f, -0.5f);
            Assert.True(P0.transform.position.x > -3f);

            // Its own hit does not hurt the rider (as a bounced own bullet would be credited).
            Hit(P0, P0, 30f, Vector2.down);
            Assert.Equal(100f, P0.data.health);

            Release(P0, "Space"); Run(Frame);
            Assert.InRange(Vel(P0).x, 35f, 40.01f);          // the bullet's 51 u/s, capped at 40
            Assert.True(Vel(P0).y > 0f);
            Run(0.6f);
            Hit(P0, P0, 30f, Vector2.down);
            Assert.Equal(70f, P0.data.health);               // off the bullet, the same hit lands
        }

        [Fact]
        public void KineticHammerSwingHurtsShovesAndLandingQuakes()
        {
            Battle("Kinetic Hammer");
            Rigidbody2D crate = GameObject.Find("Crate").GetComponent<Rigidbody2D>();
            Place(P0, 5, -9); Place(P1, 6.5f, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire");
            Assert.InRange(P1.data.health, 100f - 55f * 1.25f * 1.02f, 100f - 55f * 1.25f); // 125 % of a bullet at a tap's charge
            Assert.True(Vel(P1).x > 20f);                    // shoved
            Assert.True(crate.velocity.x > 20f);             // and the loose crate too
            Assert.Empty(Rounds(P0));                        // no bullet

            // An airborne swing at nobody: the landing quakes enemies nearby for 25 % of the swing.
            Run(1.5f);
            Place(P0, 0, -7); Place(P1, -3, -9); Run(Frame);
            float before = P1.data.health;
            Tap(P0, "fire");
            Assert.Equal(before, P1.data.health);            // behind the swing
            Run(0.7f);
            Assert.InRange(before - P1.data.health, 0.25f * 55f * 1.25f, 0.25f * 80f); // 25 % of the swing (a tap's 69, a little more for the fall)
        }

        [Fact]
        public void KatanaSlashesParriesAndWithLaserSweeps()
        {
            Battle("Katana");
            Place(P0, 0, -9); Place(P1, 2, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire");
            Assert.Equal(100f - 55f * 1.3f, P1.data.health, 2);
            Assert.Empty(Rounds(P0));
            int slashes = Heard("KatanaSlash");
            Run(0.3f); Tap(P0, "fire");
            Assert.Equal(slashes, Heard("KatanaSlash"));      // the next draw waits for the reload

            // Player 1 shoots; slashing as the round arrives sends it back at player 1.
            Run(3f);
            Place(P0, -8, -9); Place(P1, 2, -9); Run(0.2f);
            float p1 = P1.data.health;
            Shoot(P1, -1, 0);
            Assert.True(Until(() => Rounds(P1).Any(m => m.transform.position.x < -5f), 0.5f));
            Tap(P0, "fire");
            MoveTransform back = Rounds(P0).Single();
            Assert.True(back.velocity.x > 55f);
            Run(0.5f);
            Assert.Equal(100f, P0.data.health);
            Assert.True(P1.data.health < p1);
            slashes = Heard("KatanaSlash");
            Tap(P0, "fire");
            Assert.Equal(slashes + 1, Heard("KatanaSlash"));  // a parry readies the blade at once

            // With Laser every slash is a sweep that reaches well past the blade.
            Loader.Give(P0, "Laser");
            Run(6f);
            Place(P0, -8, -9); Place(P1, 2, -9); Run(0.2f);
            P1.data.healthHandler.Heal(100f);
            Tap(P0, "fire");
            Assert.True(P1.data.dead);                           // the whole beam (5 s at 33/s) in one sweep, 10 units off
        }

        [Fact]
        public void KickflipLaunchesOffAPassingRoundAndMistimedItHits()
        {
            Battle("Kickflip");
            Place(P0, -8.5f, -9); Place(P1, 2, -9); Run(0.3f);
            Shoot(P1, -1, 0);
            Assert.True(Until(() => Rounds(P1).Single().transform.position.x < -5.5f, 0.5f));
            int clacks = Heard("KickClack");
            Tap(P0, "jump");
            Assert.Equal(clacks + 1, Heard("KickClack"));   // the round was kicked away (into the floor)
            Assert.Empty(Rounds(P1));
            Assert.True(Vel(P0).y > 25f);                    // and player 0 launched up: a plain jump gives 22
            Run(0.3f);
            Assert.Equal(100f, P0.data.health);

            // Jumping while the round is still too far off: it hits at once.
            Run(2f);
            Place(P0, -8.5f, -9); Run(0.3f);
            Shoot(P1, -1, 0);
            Assert.True(Until(() => Rounds(P1).Single().transform.position.x < -2.5f, 0.5f)); // 0.1 s off
            Hold(P0, "jump"); Run(Frame); Release(P0, "jump");
            Assert.Equal(45f, P0.data.health, 2);
        }

        [Fact]
        public void ContactSportSwapsVelocitiesOnCollision()
        {
            Battle("Contact Sport");
            Place(P0, -3, -9); Place(P1, 3, -9); Run(0.3f);
            Hold(P0, "right");
            Assert.True(Until(() => Vel(P1).x > 0f, 1.5f));
            Assert.Equal(10f, Vel(P1).x, 2);                 // player 0's run
            Assert.Equal(0f, Vel(P0).x, 2);                  // player 1's standing still
        }

        [Fact]
        public void BreakawayArmourHalvesOneBigHitAndLaunchesYouAway()
        {
            Battle("Breakaway Armour");
            Place(P0, -4, -9); Place(P1, 2, -9); Run(0.3f);
            Hit(P0, P1, 10f, Vector2.left);
            Assert.Equal(90f, P0.data.health, 2);                // a quarter or less lands whole, shell kept
            Shoot(P1, -1, 0); Run(0.1f);
            Assert.Equal(90f - 55f / 2f, P0.data.health, 2);
            Assert.True(Vel(P0).x < -20f && Vel(P0).y > 5f);    // launched away from player 1
            Run(1f);
            Place(P0, -4, -9); Run(0.2f);
            Shoot(P1, -1, 0); Run(0.1f);
            Assert.Equal(90f - 55f / 2f - 55f, P0.data.health, 2); // one shell per life
        }

        [Fact]
        public void DeadMansSwitchArmedByAHitBlockPushesEnemiesAndBulletsAway()
        {
            Battle("Dead Man's Switch");
            Place(P0, -4, -9); Place(P1, 1.5f, -9); Aim(P1, -1, 0); Run(0.3f);
            Hit(P0, P1, 10f, Vector2.left);
            Run(1f);                                             // the 0.75 s window has closed
            Tap(P0, "block");
            Assert.False(Until(() => Vel(P1).x > 1f, 0.4f));

            Run(4f);                                             // the block's cooldown
            Hit(P0, P1, 10f, Vector2.left);
            Hold(P1, "fire"); Run(Frame); Release(P1, "fire");
            MoveTransform round = Rounds(P1).Single();
            float incoming = round.velocity.x;
            Tap(P0, "block");
            Assert.True(Until(() => round.velocity.x > incoming + 20f, 0.2f)); // the bullet is pushed back
            Assert.True(Until(() => Vel(P1).x > 10f, 0.3f));                   // and player 1 away
        }

        [Fact]
        public void EmergencyExitMarkedByHoldingBlockReturnsYouFromALethalHitOnce()
        {
            Battle("Emergency Exit");
            Place(P0, -6, -9); Run(0.3f);
            Hold(P0, "block"); Run(0.6f); Release(P0, "block");
            Place(P0, 4, -9); Run(1f);
            Hit(P0, P1, 150f, Vector2.left);
            Assert.False(P0.data.dead);
            Assert.Equal(1f, P0.data.health);
            Assert.Equal(-6f, P0.transform.position.x, 1);
            Run(1f);
            Hit(P0, P1, 150f, Vector2.left);
            Assert.True(P0.data.dead);
        }

        [Fact]
        public void EmergencyUnzipReformsWhenYouReachYourHalfElseYouDie()
        {
            // A lethal hit from player 1 on the right splits player 0.
            void Split()
            {
                NewWorld();
                Battle("Emergency Unzip");
                Place(P0, 0, -9); Place(P1, 6, -9); Run(0.3f);
                Hit(P0, P1, 150f, Vector2.left);
                Assert.False(P0.data.dead);
            }
            // Left standing, the split player dies when the 3 s run out.
            Split();
            Transform half = GameObject.Find("CGC_UnzipHalf").transform;
            Assert.Equal(3f, half.position.x, 1);                // left behind, back toward the shot
            Run(2.9f);
            Assert.False(P0.data.dead);
            Run(0.2f);
            Assert.True(P0.data.dead);

            // Walking to the other half in time reforms at 20 % health, once per life.
            Split();
            int reforms = Heard("UnzipReform");
            Hold(P0, "right");
            Assert.True(Until(() => P0.data.health == 20f, 1f));
            Release(P0, "right");
            Assert.Equal(reforms + 1, Heard("UnzipReform"));
            Assert.Null(GameObject.Find("CGC_UnzipHalf"));
            Run(0.5f);
            Hit(P0, P1, 150f, Vector2.left);
            Assert.True(P0.data.dead);
        }

        [Fact]
        public void PlungeBladeDeflectsHitsRisingFromBelowWhileDiving()
        {
            Battle("Plunge");
            Place(P0, 10, 5); Run(0.1f);
            Hit(P0, P1, 20f, Vector2.up);
            Assert.Equal(80f, P0.data.health, 2);                // not diving: it lands
            Hold(P0, "S"); Run(0.1f);
            Hit(P0, P1, 20f, Vector2.up);
            Assert.Equal(80f, P0.data.health, 2);                // diving: the blade takes it
            Hit(P0, P1, 20f, Vector2.down);
            Assert.Equal(60f, P0.data.health, 2);                // from above it still lands
        }
    }
}
