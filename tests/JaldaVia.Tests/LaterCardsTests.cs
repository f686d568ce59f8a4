using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JaldaVia.Tests
{
    // The later cards that Extras/Boot builds and ExtrasRunner ticks, and the extra-copy damage rule.
    // A bullet does 55; the arena's crate sits at x = 8.
    public class LaterCardsTests : GameTest
    {
        // The highest upward speed the player reaches while the game runs for the given time.
        static float PeakRise(Player p, float seconds)
        {
            float best = float.MinValue;
            for (int i = Mathf.RoundToInt(seconds / Frame); i > 0; i--) { Run(Frame); best = Mathf.Max(best, p.data.playerVel.velocity.y); }
            return best;
        }

        // Holds fire long enough for the given number of shots (0.3 s apart), then lets go.
        static void Fire(Player p, int shots) { Hold(p, "fire"); Run(0.3f * shots - 0.2f); Release(p, "fire"); }

        // What one shot of the shooter takes off the target standing 4 to its right.
        static float ShotDamage(Player shooter, Player target)
        {
            Vector3 at = shooter.transform.position;
            Place(target, at.x + 4f, at.y); Aim(shooter, 1, 0);
            float before = target.data.health;
            Fire(shooter, 1); Run(0.3f);
            return before - target.data.health;
        }

        // Player 0 (the card holder) empties its magazine: two shots away, the last one into player 1.
        static void LastShotAtP1()
        {
            Place(P0, -10, -9); Place(P1, -5, -9); Aim(P0, -1, 0); Run(0.2f);
            Fire(P0, 2); Aim(P0, 1, 0); Run(0.2f); Fire(P0, 1); Run(0.3f);
        }

        // Player 1, 3 to the right of player 0, shoots at it; true if player 0 was hurt.
        static bool P1Hurts()
        {
            float before = P0.data.health;
            Place(P1, P0.transform.position.x + 3f, -9); Aim(P1, -1, 0); Fire(P1, 1); Run(0.3f);
            return P0.data.health < before;
        }

        static bool Shown(string prefix) => Object.FindObjectsOfType<SpriteRenderer>().Any(r => r.enabled && r.gameObject.name.StartsWith(prefix));
        static int Played(string clip) => Object.FindObjectsOfType<AudioSource>().Sum(a => a.Played.Count(c => c != null && c.name == clip));
        static Transform[] Boxes() => Object.FindObjectsOfType<Transform>().Where(t => t.name == "CGC_Box").ToArray();

        [Fact]
        public void SpringLoadedCrouchChargesTheNextJump()
        {
            Battle("Spring Loaded");
            Place(P0, -4, -8); Run(0.5f);
            Hold(P0, "jump"); float plain = PeakRise(P0, 0.1f); Release(P0, "jump"); Run(1.5f);
            Hold(P0, "S"); Run(1.2f); Release(P0, "S");
            Hold(P0, "jump"); float charged = PeakRise(P0, 0.1f); Release(P0, "jump");
            Assert.Equal(1.9f, charged / plain, 2);
        }

        [Fact]
        public void SlipstreamBlockDashesThroughTheEnemyHittingAndThrowingIt()
        {
            Battle("Slipstream");
            Place(P0, -8, -8); Place(P1, 0, -8); Aim(P0, 1, 0); Run(0.3f);
            Hold(P0, "block"); Run(0.4f); Release(P0, "block");
            Assert.True(P0.transform.position.x > 2f);                 // dashed past player 1
            Assert.Equal(100f - 0.6f * 55f, P1.data.health, 1);
            Assert.True(P1.transform.position.y > -6f);                // thrown
        }

        [Fact]
        public void RubberSoulBouncesOffAWallAndTheNextShotGainsDamage()
        {
            Battle("Rubber Soul");
            Place(P1, -20, -9);
            Place(P0, 28, -6); P0.data.playerVel.velocity = new Vector2(30f, 0f); Run(0.2f);
            Assert.True(P0.data.playerVel.velocity.x < -10f);          // off the right wall, back the other way
            Run(1f); Place(P0, -26, -9); Run(0.2f);
            float banked = ShotDamage(P0, P1);
            P1.data.health = P1.data.maxHealth; Run(0.5f);
            Assert.InRange(banked, 55f * 1.2f, 55f * 1.8f);
            Assert.Equal(55f, ShotDamage(P0, P1), 1);                   // only the next shot
        }

        [Fact]
        public void RedlineSpeedFillsTheMeterUpToHalfAgainAndStandingDrainsIt()
        {
            Battle("Redline");
            Place(P0, 4, -9); Run(0.2f);
            foreach (var (dir, secs) in new[] { ("left", 3.2f), ("right", 3.2f), ("left", 1.2f) })
            { Hold(P0, dir); Run(secs); Release(P0, dir); }
            Assert.Equal(55f * 1.5f, ShotDamage(P0, P1), 1);
            P1.data.health = P1.data.maxHealth; Run(7f);
            Assert.Equal(55f, ShotDamage(P0, P1), 1);
        }

        [Fact]
        public void WildMagicRollAppliesItsFormAndRemovingTheCardRestoresThePlayer()
        {
            Battle("Wild Magic");
            Place(P0, -10, -9); Aim(P0, -1, 0); Run(0.3f);
            var states = Traverse.Create(typeof(JaldaVia.Extras.Wild)).Field("States").GetValue<System.Collections.IDictionary>();
            int form = Traverse.Create(states[0]).Field("Rolls").GetValue<int[]>()[0];   // the two dice's total
            // The forms' stat changes as the cards promise: boss, balloon, fridge, printer; the rest keep the stats.
            (float size, float speed, float health) want = form switch
            { 2 => (1.8f, 1f, 5f), 8 => (1.5f, 1f, 1f), 9 => (1f, 0.6f, 1.5f), 12 => (1f, 0.55f, 1f), _ => (1f, 1f, 1f) };
            Fire(P0, 1);                                                // the accordion's prop shows on a shot
            Assert.InRange(form, 2, 12);
            Assert.Equal(want, (P0.data.stats.sizeMultiplier, P0.data.stats.movementSpeed, P0.data.maxHealth / 100f));
            Assert.True(Shown("CGC_Wild_" + form + "_"));

            for (var e = ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(P0, 0); e.MoveNext();) { }
            Run(0.2f);
            Assert.Equal((1f, 1f, 1f), (P0.data.stats.sizeMultiplier, P0.data.stats.movementSpeed, P0.data.maxHealth / 100f));
            Assert.False(Shown("CGC_Wild_" + form + "_"));
        }

        [Fact]
        public void PolymorphLastBulletSheepsTheEnemyFiveSecondsAndItsGunOnlyBaas()
        {
            Battle("Polymorph");
            LastShotAtP1();
            int baas = Played("CGC_WildBaa");
            Assert.False(P1Hurts());
            Assert.True(Played("CGC_WildBaa") > baas);
            Run(4.5f);
            Assert.True(P1Hurts());
        }

        [Fact]
        public void PolymorphSheepEndsOnDamage()
        {
            Battle("Polymorph");
            LastShotAtP1();
            P1.data.health = P1.data.maxHealth;
            Run(1.5f); Place(P1, -5, -9); Fire(P0, 1); Run(0.3f);    // reloaded, a plain shot hurts the sheep
            Assert.True(P1Hurts());
        }

        [Fact]
        public void DimensionDoorCarriesBulletsAndPlayersFromOneDoorToTheOther()
        {
            Battle("Dimension Door");
            Place(P0, -20, -9); Aim(P0, 0, 1); Run(0.3f);
            Hold(P0, "block"); Run(0.1f); Release(P0, "block"); Run(0.9f);   // doors 1.6 and 14 above player 0
            Hold(P0, "fire"); float leap = 0f;
            for (int i = 0; i < 20; i++)
            {
                var was = Object.FindObjectsOfType<ProjectileHit>().Where(b => b.ownPlayer == P0).ToDictionary(b => b, b => b.transform.position.y);
                Run(Frame);
                foreach (var kv in was) if (kv.Key) leap = Mathf.Max(leap, kv.Key.transform.position.y - kv.Value);
            }
            Release(P0, "fire"); Run(0.5f);
            Assert.True(leap > 8f);                                     // the bullet jumped between the doors in one frame
            Hold(P0, "jump"); Run(0.3f); Release(P0, "jump");
            Assert.True(P0.transform.position.y > 2f);                  // a plain jump tops out near y = -4
        }

        [Fact]
        public void MirrorImageCopiesFightHarmlesslyAndLeaveAtPointEnd()
        {
            Battle("Mirror Image");
            Run(1f);
            var images = PlayerManager.instance.players.Where(p => p != P0 && p != P1).ToList();
            Assert.Equal(3, images.Count);
            Assert.All(images, p => { Assert.Equal(P0.teamID, p.teamID); Assert.Equal(1f, p.data.maxHealth); Assert.True(p.data.isPlaying); });

            // The copies walk at player 1 and shoot it: their bullets reach it and do no harm.
            var flying = new Dictionary<ProjectileHit, Vector2>();
            int reached = 0;
            for (int i = 0; i < 300; i++)
            {
                Run(Frame);
                foreach (var kv in flying.ToList())
                    if (!kv.Key) { flying.Remove(kv.Key); if ((kv.Value - (Vector2)P1.transform.position).magnitude < 1.5f) reached++; }
                foreach (var b in Object.FindObjectsOfType<ProjectileHit>()) if (images.Contains(b.ownPlayer)) flying[b] = b.transform.position;
            }
            Assert.True(reached > 0);
            Assert.Equal(P1.data.maxHealth, P1.data.health);

            // Player 0 wins the point: the copies leave, and the next battle brings three new ones.
            Place(P0, P1.transform.position.x + 4f, -9); Aim(P0, -1, 0); Fire(P0, 2); Run(2f);
            Assert.All(images, p => Assert.False(p));
            Assert.Equal(5, PlayerManager.instance.players.Count);
        }

        [Fact]
        public void AnimateObjectsBlockAnimatesTheCrateAndRaisesTwoMoreThatHopAtTheEnemy()
        {
            Battle("Animate Objects");
            Place(P0, 2, -9); Place(P1, 14, -9); Run(0.3f);
            Transform crate = GameObject.Find("Crate").transform;
            Vector2 at = crate.position;
            Hold(P0, "block"); Run(0.1f); Release(P0, "block");
            Assert.Equal(2, Boxes().Length);                            // one loose object nearby, so two crates appear
            Run(0.8f);
            Assert.True(crate.position.x > at.x + 1f && crate.position.y > at.y);   // the crate hops towards player 1
            Run(4f);
            Assert.True(P1.data.health < P1.data.maxHealth);
            Assert.True(Boxes().Max(b => b.position.x) > 8f);           // the crates hopped after it
            Run(1.5f);
            Assert.Empty(Boxes());                                      // six seconds of life
        }

        [Fact]
        public void SummonChairBlockWarnsWithAShadowThenDropsAChairThatHitsAndStays()
        {
            Battle("Summon Chair");
            Place(P0, -10, -9); Place(P1, 2, -9); Aim(P0, 1, 0); Run(0.3f);
            Hold(P0, "block"); Run(0.1f); Release(P0, "block"); Run(0.2f);
            Assert.True(Shown("CGC_Spell_chair0_shadow"));
            Assert.Empty(Boxes());
            Run(1f);
            float lost = P1.data.maxHealth - P1.data.health;
            Assert.True(Mathf.Abs(lost - 55f * 0.6f) < 0.5f || Mathf.Abs(lost - 55f * 1.5f) < 0.5f);   // a bonk, or a folding chair
            Run(3f);
            Transform chair = Assert.Single(Boxes());
            Place(P1, chair.position.x, chair.position.y + 2f); Run(0.5f);
            Assert.True(P1.transform.position.y > -9f);                 // player 1 stands on it, above the floor
        }

        // The angle (degrees) of player 1's new bullet, fired along (1, 0).
        static float P1ShotAngle()
        {
            Place(P1, P0.transform.position.x + 3f, -9); Aim(P1, 1, 0);
            Hold(P1, "fire"); Run(Frame * 3); Release(P1, "fire");
            MoveTransform b = Object.FindObjectsOfType<ProjectileHit>().Where(x => x.ownPlayer == P1).Select(x => x.GetComponent<MoveTransform>()).Last();
            return Mathf.Atan2(b.velocity.y, b.velocity.x) * Mathf.Rad2Deg;
        }

        [Fact]
        public void OttosDanceLastBulletHangsADiscoBallThatMakesEnemiesHopAndWobble()
        {
            Battle("Otto's Irresistible Dance");
            LastShotAtP1();
            P1.data.health = P1.data.maxHealth;
            Assert.True(Shown("CGC_Spell_disco0_ball"));
            float hop = PeakRise(P1, 1f), first = P1ShotAngle();
            // The next shot is 0.5236 s on, where 9t has moved 3π/2: the two turns go as sin and cos, never both small.
            Run(0.5236f - Frame * 3);
            float second = P1ShotAngle();
            Run(4f);
            Assert.False(Shown("CGC_Spell_disco0_ball"));               // four seconds on, the ball is gone
            Assert.Equal(7f, hop, 1);
            Assert.Equal(0f, PeakRise(P1, 1f), 1);
            float plain = P1ShotAngle();
            Assert.True(Mathf.Max(Mathf.Abs(first - plain), Mathf.Abs(second - plain)) > 2f);
        }

        [Fact]
        public void OttosDanceTheDancersBlockShortensTheBall()
        {
            Battle("Otto's Irresistible Dance");
            LastShotAtP1();
            Hold(P1, "block"); Run(0.1f); Release(P1, "block");
            Run(2.6f);
            Assert.False(Shown("CGC_Spell_disco0_ball"));
            Assert.Equal(0f, PeakRise(P1, 0.6f), 1);
        }

        [Fact]
        public void ExtraCopiesOfACardAddTwentyPercentDamageEach()
        {
            Battle("Spring Loaded");
            Host.Loader.Give(P0, "Spring Loaded"); Host.Loader.Give(P0, "Spring Loaded");
            Place(P0, -10, -9); Run(0.2f);
            Assert.Equal(55f * 1.4f, ShotDamage(P0, P1), 1);
        }
    }
}
