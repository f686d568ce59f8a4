/*
 * Pins the numeric rules of the core library: weapon flags and their card catalogue, damage and
 * laser formulas, wave scaling and enemy makeup, boss rules, and the beam and mine state machines.
 * Each class tests one static rule set or one state object with explicit inputs, so a changed
 * formula shows up here as a changed expected constant. The state-machine tests pass time values
 * directly instead of running a clock, so the order of calls such as TryStart before Tick, or Land
 * before Detonate, decides each outcome.
 */
using System;
using System.Linq;
using System.Numerics;
using JaldaVia.Core;
using Xunit;

namespace JaldaVia.Tests;

public class CatalogueTests
{
    [Fact]
    public void EveryNamedWeaponIsOneLowBitWithExactlyOneUniquelyTitledCard()
    {
        var named = Enum.GetValues<Weapon>().Where(w => w != Weapon.None).ToArray();
        // Each named weapon must be a single flag bit below 2^49; a value combining two flags has
        // a pop count of 2 and fails, and the weapon's name labels the failing case.
        Assert.All(named, w => Assert.True(BitOperations.PopCount((ulong)w) == 1 && (long)w < 1L << 49, w.ToString()));
        // Comparing the two sorted sequences requires one card per named weapon, with no card for
        // None and no weapon shared by two cards.
        Assert.Equal(named.OrderBy(w => w), Rules.Cards.Select(c => c.Weapon).OrderBy(w => w));
        // The count of distinct names equals the count of cards only if no two cards share a
        // title.
        Assert.Equal(Rules.Cards.Count, Rules.Cards.Select(c => c.Name).Distinct().Count());
    }
}

public class RulesTests
{
    /// <summary>
    /// Has requires every bit of the card value to be set in the flags, so an empty card value is
    /// contained in any set.
    /// </summary>
    [Theory]
    [InlineData(Weapon.Laser | Weapon.Mines, Weapon.Laser, true)]
    [InlineData(Weapon.Laser, Weapon.Laser | Weapon.Mines, false)] // multi-flag needs all
    [InlineData(Weapon.Mines, Weapon.None, true)]                  // zero matches any set
    public void Has_NeedsEveryBitOfCard(Weapon flags, Weapon card, bool expected)
        => Assert.Equal(expected, Rules.Has(flags, card));

    /// <summary>
    /// The base duration is 5 s, plus 1 s for each projectile beyond the first: 3 projectiles give
    /// 5 + 2 = 7, and 0 projectiles still give 5 rather than 4.
    /// </summary>
    [Theory]
    [InlineData(3, 7)] // two extras add 2s
    [InlineData(0, 5)] // no negative extras
    public void LaserDuration_AddsOneSecondPerExtraProjectile(int projectiles, double seconds)
        => Assert.Equal(seconds, Rules.LaserDuration(projectiles), 9);

    [Fact]
    public void LaserDps_GivesDocumentedBeamTotals()
    {
        // A 5-second beam totals 500/3, so LaserDps(1, 1) is 100/3.
        Assert.Equal(500d / 3, Rules.LaserDps(1, 1) * 5, 9);
        Assert.Equal(27, Rules.LaserDps(3, 1), 9);
        // 27 per second over the 7-second duration for 3 projectiles gives the beam total of 189.
        Assert.Equal(189, Rules.LaserDps(3, 1) * 7, 9);
        // Doubling the multiplier doubles the rate: 27 becomes 54.
        Assert.Equal(54, Rules.LaserDps(3, 2), 9);
    }

    [Fact]
    public void LaserDps_NegativeMultiplierYieldsZeroAndNaNThrows()
    {
        // A negative multiplier gives 0 rather than negative damage, while NaN is rejected
        // outright.
        Assert.Equal(0, Rules.LaserDps(1, -2));
        Assert.Throws<ArgumentOutOfRangeException>(() => Rules.LaserDps(1, double.NaN));
    }

    /// <summary>
    /// The rows fit 1 + 0.75 per second held: 1 s gives 1.75, and the 2.5 cap is reached at 2 s, so
    /// 5 s also gives 2.5.
    /// </summary>
    [Theory]
    [InlineData(1, 1.75)]
    [InlineData(5, 2.5)]  // capped at full charge
    [InlineData(-1, 1)]   // negative hold gives no bonus
    public void ChargeMultiplier_ScalesWithHoldUpToFullCharge(double held, double expected)
        => Assert.Equal(expected, Rules.ChargeMultiplier(held), 9);

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    public void NonNegative_ThrowsOnNonFinite(double value)
        => Assert.Throws<ArgumentOutOfRangeException>(() => Rules.NonNegative(value));

    /// <summary>
    /// The rows pass Laser with Railgun and LightningArc, Railgun with LightningArc, and
    /// LightningArc with Mines, so each row checks that the higher-ranked flag decides the
    /// delivery.
    /// </summary>
    [Theory]
    [InlineData(Weapon.Laser | Weapon.Railgun | Weapon.LightningArc, Delivery.Beam)]
    [InlineData(Weapon.Railgun | Weapon.LightningArc, Delivery.PiercingRay)]
    [InlineData(Weapon.LightningArc | Weapon.Mines, Delivery.ShortArc)]
    [InlineData(Weapon.Mines, Delivery.Projectile)]
    public void GetDelivery_LaserBeatsRailgunBeatsLightning(Weapon cards, Delivery expected)
        => Assert.Equal(expected, Rules.GetDelivery(cards));

    /// <summary>
    /// Worked case: a 2-second charge gives 2.5, LightningArc gives 0.6 and a split child gives
    /// 0.25, so 2.5 × 0.6 × 0.25 = 0.375.
    /// </summary>
    [Theory]
    [InlineData(Weapon.ChargeCannon | Weapon.LightningArc, 2, true, 0.375)] // factors multiply
    [InlineData(Weapon.LightningArc, 2, false, 0.6)]                        // hold ignored without ChargeCannon
    [InlineData(Weapon.None, 0, true, 0.25)]
    public void DamageMultiplier_MultipliesChargeLightningAndSplit(Weapon cards, double charge, bool child, double expected)
        => Assert.Equal(expected, Rules.DamageMultiplier(cards, charge, child), 9);

    /// <summary>
    /// With both flags set, the RemoteCharges limit of 4 replaces the Mines limit of 8.
    /// </summary>
    [Theory]
    [InlineData(Weapon.RemoteCharges | Weapon.Mines, 4)]
    [InlineData(Weapon.Mines, 8)]
    public void HazardLimit_RemoteChargesTakePrecedence(Weapon cards, int expected)
        => Assert.Equal(expected, Rules.HazardLimit(cards));
}

public class WaveTests
{
    /// <summary>
    /// The uncapped rows fit health of 70 plus 10 per wave above 1 (160 at wave 10) and damage of
    /// 0.56 plus 0.06 per wave (1.1 at wave 10). At wave 30 the damage line would reach 2.3, so the
    /// cap of 1.4 applies.
    /// </summary>
    [Theory]
    [InlineData(-5, 70, 0.56, 0, 2, 3.1)] // below 1 counts as 1
    [InlineData(10, 160, 1.1, 3, 4, 2.2)]
    [InlineData(30, 360, 1.4, 5, 5, 1.2)] // damage, cards, alive and interval at their caps
    public void Scaling_ClampsCapsAndGrows(int wave, double health, double damage, int cards, int alive, double interval)
    {
        Assert.Equal(health, WaveRules.GruntHealth(wave), 9);
        Assert.Equal(damage, WaveRules.Damage(wave), 9);
        Assert.Equal(cards, WaveRules.GruntCards(wave));
        Assert.Equal(alive, WaveRules.MaxAlive(wave));
        Assert.Equal(interval, WaveRules.Interval(wave), 9);
    }

    /// <summary>
    /// Wave 0 is a multiple of five but is not elite, so the rule applies only to positive waves.
    /// </summary>
    [Theory]
    [InlineData(5, true)]
    [InlineData(4, false)]
    [InlineData(0, false)]
    public void IsElite_EveryFifthPositiveWave(int wave, bool expected)
        => Assert.Equal(expected, WaveRules.IsElite(wave));

    /// <summary>
    /// Slot 19 of wave 7 meets both the Tiny and the Brute conditions, and Brute is chosen.
    /// </summary>
    [Theory]
    [InlineData(7, 19, Build.Brute)] // fits both rules; Brute wins
    [InlineData(7, 3, Build.Tiny)]
    [InlineData(6, 4, Build.Normal)] // Brutes only from wave 7
    [InlineData(3, 3, Build.Normal)] // Tinies only from wave 4
    public void BuildFor_PicksBySlotAndWave(int wave, int slot, Build expected)
        => Assert.Equal(expected, WaveRules.BuildFor(wave, slot));

    /// <summary>
    /// The color value is compared as an int alongside the four multipliers in a single tuple, so
    /// any one mismatch fails the whole row.
    /// </summary>
    [Theory]
    [InlineData(Build.Normal, 1, 1, 1, 1, 2)]
    [InlineData(Build.Tiny, 0.45, 0.6, 0.62, 1.35, 10)]
    [InlineData(Build.Brute, 2.4, 1.35, 1.4, 0.75, 26)]
    public void Builds_Multipliers(Build b, double health, double damage, double size, double speed, int color)
        => Assert.Equal((health, damage, size, speed, color), (Builds.Health(b), Builds.Damage(b), Builds.Size(b), Builds.Speed(b), Builds.Color(b)));

    [Fact]
    public void For_RejectsWaveBelowOne() => Assert.Throws<ArgumentOutOfRangeException>(() => WaveRules.For(0));

    /// <summary>
    /// Wave 1 yields one plain Grunt whose health and damage equal GruntHealth(1) and Damage(1).
    /// </summary>
    [Fact]
    public void For_Wave1_OvertimeCountsFewerEnemiesThanMaxAlive()
    {
        var w = WaveRules.For(1);
        var e = Assert.Single(w.Enemies);
        Assert.Equal((Brain.Grunt, Build.Normal, 70d, 0, false), (e.Brain, e.Build, e.Health, e.Cards, e.Elite));
        Assert.Equal(0.56, e.Damage, 9);
        Assert.Equal(44, w.Overtime);
    }

    [Fact]
    public void For_Wave7_BrainsBuildsSwarmAndOvertime()
    {
        var w = WaveRules.For(7);
        Assert.Equal(new[] { Brain.Grunt, Brain.Rusher, Brain.Marksman, Brain.Rusher, Brain.Grunt, Brain.Rusher }, w.Enemies.Select(e => e.Brain));
        Assert.Equal(new[] { Build.Normal, Build.Normal, Build.Normal, Build.Tiny, Build.Brute, Build.Tiny }, w.Enemies.Select(e => e.Build));
        Assert.Equal(new[] { 2, 2, 2, 2, 2, 1 }, w.Enemies.Select(e => e.Cards)); // swarm tiny has a card fewer
        // Wave 7 base health is 70 + 60 = 130, and the Brute factor gives 130 × 2.4 = 312. Base
        // damage is 0.56 + 0.36 = 0.92, and × 1.35 gives 1.242.
        Assert.Equal(312, w.Enemies[4].Health, 9);
        Assert.Equal(1.242, w.Enemies[4].Damage, 9);
        // The swarm Tiny takes the Tiny factors of the same base: 130 × 0.45 = 58.5 health and
        // 0.92 × 0.6 = 0.552 damage.
        Assert.Equal(58.5, w.Enemies[5].Health, 9);
        Assert.Equal(0.552, w.Enemies[5].Damage, 9);
        Assert.False(w.EliteWave);
        // Wave 7 overtime is 52, compared with 44 for a single enemy at wave 1.
        Assert.Equal(52, w.Overtime); // 6 enemies but only 3 alive at once
    }

    [Fact]
    public void For_Wave5_EliteIsLastAndNoSwarm()
    {
        var w = WaveRules.For(5);
        Assert.True(w.EliteWave);
        Assert.Equal(4, w.Enemies.Count);
        // Only the last of the four enemies is elite, and the first three stay Normal because
        // Tinies start at wave 4 and none appear here.
        Assert.DoesNotContain(w.Enemies.Take(3), e => e.Elite || e.Build != Build.Normal);
        var elite = w.Enemies[3];
        Assert.Equal((Brain.Marksman, 430d, 3, true), (elite.Brain, elite.Health, elite.Cards, elite.Elite));
        // Wave 5 damage is 0.56 + 0.24 = 0.8, and the elite factor of 1.2 gives 0.96.
        Assert.Equal(0.96, elite.Damage, 9);
    }

    [Fact]
    public void For_Wave20_EliteWaveCapsAtTwelveAndDamageAt1_4()
    {
        var w = WaveRules.For(20);
        Assert.Equal(12, w.Enemies.Count);
        var (brute, elite) = (w.Enemies[4], w.Enemies[11]);
        // Brute health is 260 × 2.4 = 624, rounded to absorb floating-point drift. The elite's 7
        // cards exceed the Grunt cap of 5 from the scaling rows.
        Assert.Equal((Build.Brute, 624d, true, 7), (brute.Build, Math.Round(brute.Health, 9), elite.Elite, elite.Cards));
        Assert.Equal(1.4, brute.Damage, 9); // 1.4 * 1.35 capped
        Assert.Equal(1.4, elite.Damage, 9); // 1.4 * 1.2 capped
    }

    [Fact]
    public void LoadoutFor_NonPositiveCountRollsNothing()
    {
        // A count of -1 rolls nothing, so the loadout has no weapon bits and no perks.
        var l = WaveRules.LoadoutFor(-1, 3);
        Assert.Equal(Weapon.None, l.Mine);
        Assert.Empty(l.Vanilla);
    }

    [Fact]
    public void LoadoutFor_EachRollAddsOneItem_WeaponAtMostOnce_PerksNeverRepeat()
    {
        for (int seed = 0; seed < 50; seed++)
        {
            var l = WaveRules.LoadoutFor(30, seed);
            // However many rolls land on enemy weapons, at most one of those weapons ends up in
            // the loadout.
            Assert.True(WaveRules.EnemyWeapons.Count(w => Rules.Has(l.Mine, w)) <= 1);
            // Each of the 30 rolls adds exactly one flag bit or one perk, so the two counts always
            // sum to 30.
            Assert.Equal(30, BitOperations.PopCount((ulong)l.Mine) + l.Vanilla.Count);
            // Rolling the same seed again reproduces the same weapons, so the loadout is
            // deterministic per seed.
            Assert.Equal(l.Mine, WaveRules.LoadoutFor(30, seed).Mine);
        }
    }
}

public class BossTests
{
    /// <summary>
    /// 122.5 / 350 is exactly 0.35, so the boundary enrages while 122.6 does not. A non-positive
    /// maximum never enrages.
    /// </summary>
    [Theory]
    [InlineData(122.5, 350, true)]
    [InlineData(122.6, 350, false)]
    [InlineData(10, -100, false)] // no max health never enrages
    public void Enraged_AtOrBelow35Percent(double health, double max, bool expected)
        => Assert.Equal(expected, BossRules.Enraged(health, max));

    /// <summary>
    /// Colors step by 8 and wrap at 32, for example 28 + 8 = 36 becomes 4. When all four candidates
    /// are taken, the wanted color is returned anyway.
    /// </summary>
    [Theory]
    [InlineData(5, new int[0], 5)]
    [InlineData(5, new[] { 5 }, 13)]
    [InlineData(28, new[] { 28 }, 4)]              // wraps below 32
    [InlineData(5, new[] { 5, 13, 21, 29 }, 5)]    // all four taken: wanted anyway
    public void ColorAvoiding_StepsByEight(int wanted, int[] taken, int expected)
        => Assert.Equal(expected, BossRules.ColorAvoiding(wanted, taken));

    [Fact]
    public void Reinforcements_AreThreePerMinion()
    {
        Assert.Equal(0, BossRules.Reinforcements(BossRules.Roster[0]));
        // Roster entry 7 yields 6 reinforcements, which is two minions at three each.
        Assert.Equal(6, BossRules.Reinforcements(BossRules.Roster[7]));
    }
}

public class BeamCycleTests
{
    /// <summary>
    /// Starting at 10 with 3 projectiles fires for 7 s until 17, then reloads for 5 s until 22.
    /// Each state change happens exactly at its boundary time.
    /// </summary>
    [Fact]
    public void Cycle_FiresForLaserDurationThenReloadsFiveSeconds()
    {
        var b = new BeamCycle();
        Assert.True(b.TryStart(10, 3));
        b.Tick(16.9); Assert.Equal(BeamState.Firing, b.State);
        b.Tick(17); Assert.Equal(BeamState.Reloading, b.State);
        b.Tick(21.9); Assert.Equal(BeamState.Reloading, b.State);
        b.Tick(22); Assert.Equal(BeamState.Ready, b.State);
    }

    [Fact]
    public void TryStart_RefusedWhileFiringOrReloading()
    {
        var b = new BeamCycle();
        b.TryStart(0, 1);
        // The refused start at time 1 leaves the first fire window, which ends at 5, unchanged.
        Assert.False(b.TryStart(1, 1));
        Assert.Equal(5, b.FireEnds);
        // At time 7 the reload, running from 5 to 10, still blocks a new start.
        Assert.False(b.TryStart(7, 1));
        Assert.Equal(BeamState.Reloading, b.State);
    }

    [Fact]
    public void TryStart_AfterLongGapRestartsInSameCall()
    {
        var b = new BeamCycle();
        b.TryStart(0, 1);
        // A single TryStart call catches up through the finished fire and reload phases and then
        // starts a new beam ending at 10 + 5 = 15.
        Assert.True(b.TryStart(10, 1)); // Firing -> Reloading -> Ready -> Firing
        Assert.Equal(15, b.FireEnds);
    }

    /// <summary>
    /// The beam fires from 10 to 15, and only the overlap of the queried interval with that window
    /// counts.
    /// </summary>
    [Theory]
    [InlineData(12, 12.25, 0.25)]
    [InlineData(14.5, 15.5, 0.5)] // clipped by fire end
    [InlineData(9.5, 10.5, 0.5)]  // clipped by fire start
    [InlineData(16, 17, 0)]       // after the beam
    public void ActiveSeconds_ClipsToFireWindow(double from, double to, double expected)
    {
        var b = new BeamCycle();
        b.TryStart(10, 1);
        Assert.Equal(expected, b.ActiveSeconds(from, to, 10), 9);
    }
}

public class MineLifecycleTests
{
    [Fact]
    public void DirectHit_OnlyWhileFlying()
    {
        var flying = new MineLifecycle(40, true, false);
        // A direct hit while the mine is flying does half of the 40 and consumes the mine.
        Assert.Equal(20, flying.DirectHit());
        Assert.Equal(MineState.Consumed, flying.State);
        var landed = new MineLifecycle(40, true, false);
        landed.Land(0);
        // Once landed, a direct hit does nothing and the mine keeps arming.
        Assert.Equal(0, landed.DirectHit());
        Assert.Equal(MineState.Arming, landed.State);
    }

    [Fact]
    public void Land_OnceThenArmsAfterDelay()
    {
        var m = new MineLifecycle(40, true, false);
        Assert.True(m.Land(10));
        Assert.False(m.Land(10));
        // Arming takes 0.4 s, so at 10.39 the mine is still Arming and detonation gives 0.
        Assert.Equal(0, m.Detonate(10.39, false));
        Assert.Equal(MineState.Arming, m.State);
        m.Tick(10.4);
        Assert.Equal(MineState.Armed, m.State);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Detonate_OnlyWithMatchingTrigger(bool proximity, bool remote)
    {
        // Detonating with a trigger that does not match is refused. The mine is nonetheless Armed
        // afterwards without any Tick, because the time passed to Detonate is enough to complete
        // arming.
        var m = new MineLifecycle(40, proximity, remote);
        m.Land(0);
        Assert.Equal(0, m.Detonate(1, !remote));
        Assert.Equal(MineState.Armed, m.State);
        // A matching trigger deals 50 from a base of 40 and consumes the mine.
        Assert.Equal(50, m.Detonate(1, remote));
        Assert.Equal(MineState.Consumed, m.State);
    }

    [Fact]
    public void Expire_ConsumesWithoutDamage()
    {
        var m = new MineLifecycle(40, true, false);
        m.Land(0);
        m.Tick(1);
        m.Expire();
        Assert.Equal(MineState.Consumed, m.State);
        // An expired mine stays consumed, so a later detonation deals nothing.
        Assert.Equal(0, m.Detonate(2, false));
    }
}
