using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    // The weapon cards (Net, Hazards and Payload), each through the plug-in on the stand-in game.
    // The floor's top is y = -10 (players stand at -9.45); the movable crate sits at x = 8, so the tests stay left of it.
    public class WeaponsTests : GameTest
    {
        const float Bullet = Gun.BaseDamage;        // a plain shot: 55 x damage 1 x multiplier 1
        const float Tick = 100f / 3f * 0.1f;        // the laser's catalogue rate (Rules.LaserBaseDps) a tenth of a second

        static float Lost(Player p) => p.data.maxHealth - p.data.health;
        static void Tough(Player p, float health) { p.data.maxHealth = p.data.health = health; }
        static Transform[] Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();
        static MoveTransform[] Bullets(Player owner) => UnityEngine.Object.FindObjectsOfType<MoveTransform>().Where(m => m.GetComponent<ProjectileHit>().ownPlayer == owner).ToArray();

        // As GameTest.Battle, with a third player (its own team, no card of ours) for the cards that reach a second enemy.
        static Player Battle3(string card0)
        {
            World.Join(); World.Join(); Player third = World.Join();
            CardChoice.Picks[0] = card0; CardChoice.Picks[1] = "Last Word"; CardChoice.Picks[2] = "Last Word";
            World.ReadyAll();
            for (int i = 0; i < 600 && !GameManager.instance.battleOngoing; i++) Run(Frame);
            return third;
        }

        // Player 0 at x shoots the floor a little ahead of itself (the hit lands near x + 2.2).
        static void ShootFloor(float x) { Place(P0, x, -9); Run(0.3f); Shoot(P0, 1, -0.25f); Run(0.2f); }

        [Fact]
        public void LaserBeamsFiveSecondsInTicksThenReloadsFiveSeconds()
        {
            Battle("Laser");
            Place(P0, -4, -9); Place(P1, 4, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire");
            Run(1f);
            float ticks = Lost(P1) / Tick;
            Assert.InRange(ticks, 10f, 11.01f);                        // about 33 a second, in steps of a tenth of it
            Assert.Equal(MathF.Round(ticks), ticks, 3);
            Assert.Equal(3, Ammo(P0));                                 // no bullet was fired

            Place(P1, -8, -9); Run(3.6f);                              // out of the beam until 4.6 s
            float before = P1.data.health;
            Place(P1, 4, -9); Run(0.2f);
            Assert.True(P1.data.health < before);                      // still on at 4.8 s
            Run(0.3f);
            before = P1.data.health;
            Hold(P0, "fire"); Run(4.5f);                               // 5.1 s to 9.6 s: beam over, reloading
            Assert.Equal(before, P1.data.health);
            Run(0.6f);                                                 // past 10 s the held trigger fires again
            Release(P0, "fire");
            Assert.True(P1.data.health < before);
        }

        [Fact]
        public void RailgunWindsUpThenOneRayPiercesEveryPlayerForDoubleDamage()
        {
            Player p2 = Battle3("Railgun");
            Place(P0, -6, -9); Place(P1, 0, -9); Place(p2, 4, -9); Aim(P0, 1, 0); Run(0.3f);
            Tough(P1, 300f); Tough(p2, 300f);
            Tap(P0, "fire");
            Run(0.8f);
            Assert.Equal(0f, Lost(P1));
            Assert.Contains(Named("CGC_Aim"), t => t.gameObject.activeSelf);   // the wind-up shows
            Run(0.3f);
            Assert.Equal(2f * Bullet, Lost(P1), 3);
            Assert.Equal(2f * Bullet, Lost(p2), 3);                    // the same ray went through
            Assert.Empty(Bullets(P0));
        }

        [Fact]
        public void ChargeCannonHoldDrainsRoundsSlowsAndReleasesABiggerStrongerShot()
        {
            Battle("Charge Cannon");
            Place(P0, -14, -9); Place(P1, 5, -9); Aim(P0, 1, 0); Run(0.3f);
            Tough(P1, 300f);
            Hold(P0, "right"); Run(0.5f);
            Assert.Equal(10f, P0.data.playerVel.velocity.x, 2);
            Hold(P0, "fire"); Run(0.6f);
            Assert.Equal(6f, P0.data.playerVel.velocity.x, 2);         // 40 % slower while charging
            Run(0.5f);
            Assert.Equal(1, Ammo(P0));                                 // two rounds drained, the last one kept
            Release(P0, "right"); Release(P0, "fire"); Run(2 * Frame);
            MoveTransform shot = Bullets(P0).Single();
            Assert.Equal(0.3f * 1.5f, shot.transform.localScale.x, 3); // +25 % size a drained round
            Assert.True(Until(() => Lost(P1) > 0f, 1f));
            Assert.Equal(Bullet * (1f + 2 * 0.375f), Lost(P1), 2);     // +37.5 % a drained round

            Run(2f);                                                   // reloaded: a tap is a plain shot
            float before = Lost(P1);
            Tap(P0, "fire");
            Assert.Equal(0.3f, Bullets(P0).Single().transform.localScale.x, 3);
            Assert.True(Until(() => Lost(P1) > before, 1f));
            Assert.Equal(Bullet, Lost(P1) - before, 2);
            Assert.Equal(1f, P0.data.stats.movementSpeed);
        }

        [Fact]
        public void BoxLauncherCrateHitsThenLandsAsSolidTerrainForTenSeconds()
        {
            Battle("Box Launcher");
            Place(P0, -6, -9); Place(P1, -1, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire");
            Assert.True(Until(() => Lost(P1) > 0f, 0.5f));
            Assert.Equal(Bullet, Lost(P1), 2);                         // a crate hits for a bullet's damage
            Assert.True(P1.data.playerVel.velocity.x > 20f);           // and throws
            Assert.Empty(Bullets(P0));

            Run(1f);
            Transform box = Named("CGC_Box").Single();
            Assert.True(box.GetComponent<BoxCollider2D>().enabled);
            Assert.Equal(-10f + 0.7f, box.position.y, 1);              // resting on the floor
            Place(P1, box.position.x, -5); Run(1f);
            Assert.True(P1.transform.position.y > -8.5f);              // standing on the crate
            Run(8.5f);
            Assert.Empty(Named("CGC_Box"));                            // crumbled after 10 s
            Run(0.5f);
            Assert.True(P1.transform.position.y < -9f);
        }

        [Fact]
        public void HarpoonBlockFiresTheLineThatPullsTheVictimOrTheShooter()
        {
            Battle("Harpoon");
            Place(P0, -6, -9); Place(P1, 2, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire");                                           // a plain bullet knocks its victim away; this one pulls
            Assert.True(Until(() => Lost(P1) > 0f, 0.5f));
            Assert.True(P1.data.playerVel.velocity.x < -5f);
            Run(1f); Place(P1, 2, -9); P1.data.playerVel.velocity = Vector2.zero; Run(0.3f);

            float before = Lost(P1);
            Hold(P0, "block"); Run(0.6f);
            Assert.Equal(Bullet * 0.35f, Lost(P1) - before, 2);
            Assert.True(P1.transform.position.x < 0.5f);               // reeled towards the shooter
            Assert.True(P1.data.playerVel.velocity.x < -5f);
            Release(P0, "block"); Run(4f);

            Place(P0, -3, -9); Aim(P0, 0, 1); Run(0.5f);              // straight up at the platform's underside
            Hold(P0, "block");                                         // (the block's own 0.3 s window shrugs off the first pulls)
            Assert.True(Until(() => P0.transform.position.y > -5f, 1f)); // pulled up to the anchor 7 units above
        }

        [Fact]
        public void MinesHitForHalfAndPlantArmingMinesThatBlowOnEnemies()
        {
            Battle("Mines");
            Place(P0, -6, -9); Place(P1, 0, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire"); Run(0.3f);
            Assert.Equal(Bullet * 0.5f, Lost(P1), 2);                  // a direct hit spends the mine
            Assert.Empty(Named("CGC_Charge"));

            Place(P1, 12, -9);
            ShootFloor(-10);
            Transform mine = Named("CGC_Charge").Single();
            float before = Lost(P1);
            Place(P1, mine.position.x, -9); Run(Frame);                 // standing on it before it arms
            Assert.Equal(before, Lost(P1));
            Run(0.4f);
            Assert.Equal(Bullet * 1.25f, Lost(P1) - before, 2);
            Assert.Empty(Named("CGC_Charge"));
        }

        [Fact]
        public void MinesAreCappedAtEightAPlayerTheOldestGoingFirstAndFuseOutAfterFifteenSeconds()
        {
            Battle("Mines");
            Place(P1, 20, -9);
            Place(P0, -10, -9); Aim(P0, 1, -0.25f); Run(0.3f);
            Transform first = null;
            for (int shot = 0; shot < 10; shot++)
            {
                Assert.True(Until(() => Ammo(P0) > 0, 3f));
                Tap(P0, "fire"); Run(0.35f);
                if (shot == 0) first = Named("CGC_Charge").Single();
            }
            Assert.Equal(8, Named("CGC_Charge").Length);
            Assert.False(first);
            Run(15f);
            Assert.Empty(Named("CGC_Charge"));                         // the 15 s fuse, with nobody near
            Assert.Equal(0f, Lost(P1));
        }

        [Fact]
        public void RemoteChargesPlantUpToFourAndBlockDetonatesEach()
        {
            Battle("Remote Charges");
            Place(P1, 20, -9);
            for (int shot = 0; shot < 5; shot++) { Assert.True(Until(() => Ammo(P0) > 0, 3f)); ShootFloor(-10); }
            Run(1f);
            Transform[] charges = Named("CGC_Charge");
            Assert.Equal(4, charges.Length);
            Vector2 at = charges[0].position;
            Tough(P1, 400f);
            Place(P1, at.x, -9); Run(1f);
            Assert.Equal(0f, Lost(P1));                                // remote charges wait for the block
            int near = Named("CGC_Charge").Count(c => ((Vector2)(c.position - P1.transform.position)).magnitude <= 2.8f);
            Tap(P0, "block"); Run(0.2f);
            Assert.Empty(Named("CGC_Charge"));
            Assert.Equal(near * Bullet * 1.25f, Lost(P1), 2);
            Assert.True(near >= 3);
        }

        [Fact]
        public void SawbladeRollsAlongTheFloorAndHitsFortyPercentPerContact()
        {
            Battle("Sawblade");
            Place(P1, 0, -9);
            ShootFloor(-14);
            Transform saw = Named("CGC_Saw").Single();
            float x = saw.position.x;
            Run(0.3f);
            Assert.True(saw.position.x > x + 2f);                      // rolling on along the fire direction
            Assert.Equal(-10f + 0.35f, saw.position.y, 2);
            Assert.True(Until(() => saw.position.x > 3f, 3f));
            Assert.True(Lost(P1) > 0f);
            float hits = Lost(P1) / (Bullet * 0.4f);
            Assert.Equal(MathF.Round(hits), hits, 3);
            Assert.InRange(hits, 1f, 2f);                              // a quarter second between hits on one target
        }

        [Fact]
        public void LightningArcHitsForLessAndArcsToASecondEnemy()
        {
            Player p2 = Battle3("Lightning Arc");
            Place(P0, -6, -9); Place(P1, 0, -9); Place(p2, 4, -9); Aim(P0, 1, 0); Run(0.3f);
            Tap(P0, "fire");
            Assert.True(Until(() => Lost(p2) > 0f, 0.3f));
            Assert.NotEmpty(Named("CGC_Zap"));                         // the arc shows
            float hit = Bullet * 0.6f;
            Assert.Equal(hit, Lost(P1), 2);                            // 40 % less
            Assert.Equal(hit * 0.6f, Lost(p2), 2);                     // the weaker arc
        }

        [Fact]
        public void LightningArcFloorShotLeavesANodeThatZapsWhenYouFireAndReloadingClearsIt()
        {
            Battle("Lightning Arc");
            Place(P1, -2, -9);
            ShootFloor(-10);
            Transform node = Named("CGC_Node").Single();
            Assert.Equal(0f, Lost(P1));
            float zap = Bullet * 0.6f * 0.6f;                          // 60 % of the weakened bullet
            Run(0.2f);
            Shoot(P0, -1, 0); Run(0.3f);                               // firing away from player 1
            Assert.Equal(zap, Lost(P1), 2);
            Shoot(P0, -1, 0); Run(0.2f);                               // the last round: the gun reloads
            Assert.Equal(2 * zap, Lost(P1), 2);
            Assert.False(node);
        }

        [Fact]
        public void GravityWellHasOneRoundAndItsWellPullsPlayersAndBulletsThenBursts()
        {
            Battle("Gravity Well");
            Assert.Equal(1, P0.data.weaponHandler.gun.GetComponentInChildren<GunAmmo>(true).maxAmmo);
            Place(P1, -4.5f, -9);
            Place(P0, -10, -9); Run(0.3f);
            Shoot(P0, 1, -0.25f);
            Assert.True(Until(() => Named("CGC_Well").Length == 1, 0.3f));
            Shoot(P1, 0, 1);                                           // straight up beside the well
            Run(0.1f);
            Assert.True(Bullets(P1).Single().velocity.x < -2f);        // bent towards it
            Assert.True(P1.data.playerVel.velocity.x < -1f);           // player 1 pulled
            Assert.True(P0.data.playerVel.velocity.x > 1f);            // and its owner too
            Assert.Equal(0f, Lost(P1));
            Run(0.5f);
            Assert.Empty(Named("CGC_Well"));
            Assert.Equal(Bullet * 0.5f, Lost(P1), 2);                  // the burst
            Assert.Equal(0, Ammo(P0));

            Place(P0, -6, -9); Place(P1, 0, -9); P0.data.playerVel.velocity = P1.data.playerVel.velocity = Vector2.zero;
            Assert.True(Until(() => Ammo(P0) == 1, 3f));
            float before = Lost(P1);
            Hold(P1, "block"); Shoot(P0, 1, 0); Release(P1, "block"); Run(0.3f);
            Assert.Equal(before, Lost(P1));
            Assert.Empty(Named("CGC_Well"));                           // a blocked shot leaves nothing
        }

        [Fact]
        public void SplitterPodReleasesSixQuarterChildrenAfterPointEightSeconds()
        {
            Battle("Splitter Pods");
            Place(P1, 30, -9);
            Place(P0, -30, -9); Aim(P0, 1, 0.6f); Run(0.3f);
            Tap(P0, "fire");
            Run(0.7f);
            Assert.Single(Bullets(P0));
            Assert.True(Until(() => Bullets(P0).Length > 1, 0.2f));
            MoveTransform[] children = Bullets(P0).Where(m => m.transform.localScale.x > 0f).ToArray();
            Assert.Equal(6, children.Length);
            Assert.All(children, c => Assert.Equal(Bullet * 0.25f, c.GetComponent<ProjectileHit>().damage * c.GetComponent<ProjectileHit>().dealDamageMultiplierr, 2));
            Vector2 mid = children.Aggregate(Vector2.zero, (s, c) => s + (Vector2)c.transform.position) / 6f;
            Vector2 dir = children.Aggregate(Vector2.zero, (s, c) => s + (Vector2)c.velocity).normalized;
            Place(P1, mid.x + dir.x * 3f, mid.y + dir.y * 3f);
            Run(0.2f);
            float hits = Lost(P1) / (Bullet * 0.25f);
            Assert.True(hits >= 1f);
            Assert.Equal(MathF.Round(hits), hits, 3);
            Run(1f);
            Assert.True(Bullets(P0).Length <= 7);                      // children do not split

            MoveTransform[] old = Bullets(P0);
            Shoot(P0, 1, -0.25f);                                      // a pod that strikes the floor
            Assert.True(Until(() => Bullets(P0).Except(old).Count() > 1, 0.3f));
            MoveTransform[] off = Bullets(P0).Except(old).Where(m => m.transform.localScale.x > 0f).ToArray();
            Assert.Equal(6, off.Length);
            Assert.True(off.Sum(c => c.velocity.y) > 0f);              // fans back off it, round the mirrored heading
        }

        [Fact]
        public void ShockwaveThrowsPlayersAndBulletsAway()
        {
            Battle("Shockwave");
            Place(P1, -5.8f, -9);
            Place(P0, -10, -9); Run(0.3f);
            Shoot(P0, 1, -0.25f); Run(0.1f);
            Assert.Single(Named("CGC_Shockwave"));
            Assert.True(P1.data.playerVel.velocity.x > 20f);           // thrown away from the impact
            Assert.True(P1.data.playerVel.velocity.y > 5f);
            Assert.Equal(Bullet * 0.5f, Lost(P1), 2);                  // the boom

            Place(P0, -10, -9); Place(P1, -3.5f, -9); P0.data.playerVel.velocity = P1.data.playerVel.velocity = Vector2.zero; Run(1f);
            Aim(P0, 1, -0.25f); Aim(P1, -1, 0);                        // player 1's shot passes over the impact as it goes off
            Hold(P0, "fire"); Hold(P1, "fire"); Run(Frame); Release(P0, "fire"); Release(P1, "fire");
            MoveTransform shot = Bullets(P1).Single();
            Assert.True(Until(() => Named("CGC_Shockwave").Length == 1, 0.1f));
            Vector2 centre = Named("CGC_Shockwave")[0].position;
            Run(3 * Frame);
            Vector2 change = (Vector2)shot.velocity - new Vector2(-Bullet, -Gun.BaseGravity * 4 * Frame);
            Assert.True(change.magnitude > 20f);                       // thrown off its line
            Assert.True(Vector2.Dot(change, (Vector2)shot.transform.position - centre) > 0f);   // outwards
        }

        [Fact]
        public void LaserWithMinesAndLightningArcLeavesAChargeAndANodeEveryHalfSecond()
        {
            Battle("Laser");
            Loader.Give(P0, "Mines"); Loader.Give(P0, "Lightning Arc");
            Place(P1, 20, -9);
            Place(P0, -14, -9); Aim(P0, 1, -0.15f); Run(0.3f);
            Tap(P0, "fire");
            Run(2.4f);
            Assert.InRange(Named("CGC_Charge").Length, 4, 5);          // one each half second or so, not one a tick
            Assert.Equal(Named("CGC_Charge").Length, Named("CGC_Node").Length);
            Assert.All(Named("CGC_Charge"), c => Assert.InRange(c.position.x, -12f, -8f));
        }

        [Fact]
        public void RailgunWithShockwaveSetsAWaveOffOnThePlayerItPierces()
        {
            Battle("Railgun");
            Loader.Give(P0, "Shockwave");
            Place(P0, -6, -9); Place(P1, 0, -9); Aim(P0, 1, 0); Run(0.3f);
            Tough(P1, 300f);
            Tap(P0, "fire");
            Assert.True(Until(() => Lost(P1) > 0f, 1.5f));
            Assert.Equal(2f * Bullet + Bullet * 0.5f, Lost(P1), 2);    // the ray, then the boom where it struck
            Run(2 * Frame);
            Assert.True(P1.data.playerVel.velocity.y > 20f);           // thrown up by the wave
        }

        [Fact]
        public void BoxLauncherWithMinesPlantsAChargeWhereTheCrateLands()
        {
            Battle("Box Launcher");
            Loader.Give(P0, "Mines");
            Place(P1, 20, -9);
            Place(P0, -14, -9); Aim(P0, 1, 0.3f); Run(0.3f);
            Tap(P0, "fire");
            Assert.True(Until(() => Named("CGC_Charge").Length == 1, 2f));
            Run(0.2f);
            Assert.True(Mathf.Abs(Named("CGC_Charge")[0].position.x - Named("CGC_Box")[0].position.x) < 2f);
        }

        [Fact]
        public void PointEndClearsTheLastPointsHazardsBoxesAndLines()
        {
            Battle("Mines");
            Loader.Give(P0, "Sawblade");
            Place(P1, 20, -9);
            ShootFloor(-14);
            Loader.Give(P0, "Box Launcher"); Loader.Give(P0, "Harpoon");
            Run(1f); Shoot(P0, 1, 0.3f); Run(1f);
            Aim(P0, 0, 1); Hold(P0, "block"); Run(0.3f);
            Assert.NotEmpty(Named("CGC_Charge"));
            Assert.NotEmpty(Named("CGC_Saw"));
            Assert.NotEmpty(Named("CGC_Box"));
            Assert.Contains(Named("CGC_Rope"), r => r.gameObject.activeSelf);
            P1.data.healthHandler.CallTakeDamage(Vector2.up * 1000f, P1.transform.position);
            Assert.True(Until(() => !GameManager.instance.battleOngoing, 1f));
            Assert.True(Until(() => GameManager.instance.battleOngoing, 3f));   // the next point
            Assert.Empty(Named("CGC_Charge"));
            Assert.Empty(Named("CGC_Saw"));
            Assert.Empty(Named("CGC_Box"));
            Assert.DoesNotContain(Named("CGC_Rope"), r => r.gameObject.activeSelf);
        }
    }
}
