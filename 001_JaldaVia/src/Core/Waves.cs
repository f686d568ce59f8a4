/*
 * Turns a wave number into the list of enemies to spawn, each with its brain, health, damage, card
 * count and body build, and rolls each enemy's cards from a seed. Builds supplies per-build
 * multipliers that WaveRules.For applies to the grunt base values, while damage, card counts and
 * enemy counts are capped so late waves level off. A fixed boss roster sits alongside, with its
 * own enrage and reinforcement rules. Two small state machines hold the only mutable state,
 * BeamCycle for the laser's fire-then-reload timing and MineLifecycle for a mine from flight to
 * blast, and both advance only through calls that pass in the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaVia.Core;

// What an enemy brings to a fight: its brain, health, damage, how many
// cards it carries and its build.
public sealed class EnemySpec
{
    public readonly Brain Brain;
    public readonly double Health;
    public readonly double Damage;
    public readonly int Cards;
    public readonly bool Elite;
    public readonly Build Build;
    public EnemySpec(Brain brain, double health, double damage, int cards, bool elite, Build build = Build.Normal)
    { Brain = brain; Health = health; Damage = damage; Cards = cards; Elite = elite; Build = build; }
}

public static class Builds
{
    /// <summary>
    /// Tiny trades health and damage for smaller size and more speed, and Brute does the reverse,
    /// while any other build gets 1 across the board. Example at wave 4, where grunt health is 100:
    /// a Tiny has 45 and a Brute 240.
    /// </summary>
    public static double Health(Build b) => b == Build.Tiny ? 0.45 : b == Build.Brute ? 2.4 : 1;
    public static double Damage(Build b) => b == Build.Tiny ? 0.6 : b == Build.Brute ? 1.35 : 1;
    public static double Size(Build b) => b == Build.Tiny ? 0.62 : b == Build.Brute ? 1.4 : 1;
    public static double Speed(Build b) => b == Build.Tiny ? 1.35 : b == Build.Brute ? 0.75 : 1;
    public static int Color(Build b) => b == Build.Tiny ? 10 : b == Build.Brute ? 26 : 2;
}

// A boss is a colour from the roster with a fixed set of cards and
// vanilla perks, and a number of minions.
public sealed class Boss
{
    public readonly string Name;
    public readonly int Color;
    public readonly double Health;
    public readonly double Damage;
    public readonly Brain Brain;
    public readonly Weapon Cards;
    public readonly IReadOnlyList<string> Vanilla;
    public readonly int Minions;
    /// <summary>
    /// A null vanilla argument is replaced by an empty array, so Vanilla is never null.
    /// </summary>
    public Boss(string name, int color, double health, double damage, Brain brain, Weapon cards, int minions, params string[] vanilla)
    { Name = name; Color = color; Health = health; Damage = damage; Brain = brain; Cards = cards; Minions = minions; Vanilla = global::System.Array.AsReadOnly(vanilla ?? new string[0]); }
}

public static class BossRules
{
    public const double MinionHealth = 90;
    public const double MinionDamage = 0.6;
    public const double EnrageAt = 0.35;
    public const double EnrageFireRate = 1.35;
    public const double EnrageSpeed = 1.2;
    public const double OvertimeAfter = 45;
    public const double BossSize = 1.15;
    public const double FirstReinforcement = 6;
    public const double ReinforceEvery = 14;

    // How many fresh minions a boss asks for each time it reinforces.
    public static int Reinforcements(Boss b) => b.Minions * 3;

    /// <summary>
    /// A boss is enraged at or below 35% of max health, so a 350-health boss enrages at 122.5. A
    /// maxHealth of zero or less never enrages, which also avoids dividing by zero.
    /// </summary>
    public static bool Enraged(double health, double maxHealth)
        => maxHealth > 0 && health / maxHealth <= EnrageAt;

    // Takes the wanted colour, stepping by 8 past any colour already taken.
    public static int ColorAvoiding(int wanted, IEnumerable<int> taken)
    {
        var used = new HashSet<int>(taken);
        int c = wanted;
        // Stepping by 8 modulo 32 cycles through only four colours, so the loop revisits them. If
        // all four are taken, the 32 steps bring c back round and the wanted colour (when in
        // 0..31) is returned anyway. Example: wanted 4 with 4 and 12 taken gives 20.
        for (int i = 0; i < 32; i++) { if (!used.Contains(c)) break; c = (c + 8) % 32; }
        return c;
    }

    /// <summary>
    /// Ordered by rising health and damage. Minion counts climb from 0 to 2 down the list, and
    /// Reinforcements triples them.
    /// </summary>
    public static readonly IReadOnlyList<Boss> Roster = global::System.Array.AsReadOnly(new[]
    {
        new Boss("THE FOREMAN", 4, 350, 0.8, Brain.Grunt, Weapon.BoxLauncher | Weapon.BreakawayArmour | Weapon.HeavyCrown, 0, "Huge"),
        new Boss("THE PAINTER", 6, 450, 0.85, Brain.Grunt, Weapon.SplitterPods | Weapon.Porcupine | Weapon.Paintball, 0, "Bouncy"),

        new Boss("THE DEMOLITIONIST", 18, 550, 0.9, Brain.Marksman, Weapon.Mines | Weapon.HotPotato | Weapon.BlackPowder, 0, "Explosive Bullet"),
        new Boss("THE WRECKER", 16, 650, 1.0, Brain.Rusher, Weapon.ContactSport | Weapon.WreckingBall | Weapon.Handshake, 0, "Brawler"),

        new Boss("THE CONDUCTOR", 7, 750, 1.05, Brain.Marksman, Weapon.LightningArc | Weapon.Pacemaker | Weapon.VacuumChamber, 1, "Quick Reload"),
        new Boss("THE HUNTER", 19, 850, 1.15, Brain.Marksman, Weapon.Harpoon | Weapon.EmergencyExit | Weapon.LastWord, 1, "Homing"),

        new Boss("THE SINGULARITY", 21, 1000, 1.25, Brain.Marksman, Weapon.GravityWell | Weapon.BlackHoleRound | Weapon.UnfinishedBusiness, 2),
        new Boss("THE RAILMASTER", 17, 1200, 1.4, Brain.Marksman, Weapon.Railgun | Weapon.BreakawayArmour | Weapon.DeadMansSwitch, 2, "Steady Shot"),
    });
}

/// <summary>
/// Laser timing as a three-state machine, Ready to Firing to Reloading and back to Ready, driven
/// only by the times callers pass in.
/// </summary>
public sealed class BeamCycle
{
    public BeamState State { get; private set; }
    public double FireEnds { get; private set; }
    public double ReloadEnds { get; private set; }

    public bool TryStart(double now, int projectileCount)
    {
        // Advances first so that a cycle whose reload has already elapsed can start again in the
        // same call.
        Tick(now);
        if (State != BeamState.Ready) return false;
        // Example: starting at now 10 with 3 projectiles gives FireEnds 17 and ReloadEnds 22.
        FireEnds = now + Rules.LaserDuration(projectileCount);
        ReloadEnds = FireEnds + Rules.LaserReload;
        State = BeamState.Firing;
        return true;
    }

    public void Tick(double now)
    {
        // The two checks run in sequence, so one late tick (at 23 in that example) moves Firing
        // straight through Reloading to Ready.
        if (State == BeamState.Firing && now >= FireEnds)
            State = BeamState.Reloading;
        if (State == BeamState.Reloading && now >= ReloadEnds)
            State = BeamState.Ready;
    }

    // Only time inside both the fire window and this frame counts, so a
    // slow frame cannot pay out damage for firing that had already stopped.
    public double ActiveSeconds(double frameStart, double frameEnd, double fireStarted)
        => Math.Max(0,
            Math.Min(frameEnd, FireEnds) - Math.Max(frameStart, fireStarted));

    /// <summary>
    /// Returns to Ready at once, dropping any fire or reload in progress.
    /// </summary>
    public void Reset() { State = BeamState.Ready; FireEnds = ReloadEnds = 0; }
}

public static class WaveRules
{
    public const int MaxEnemies = 12;
    public const int AliveCap = 5;
    public const int Opening = 2;
    public const int EliteEvery = 5;
    /// <summary>
    /// Upper bound on every enemy damage multiplier. The plain wave value reaches it at wave 15
    /// (0.5 + 0.06 * 15).
    /// </summary>
    public const double DamageCap = 1.4;
    public const double OvertimeDrainPerSecond = 0.05;

    /// <summary>
    /// Every fifth wave is elite (5, 10, 15), and wave 0 or below never is.
    /// </summary>
    public static bool IsElite(int wave) => wave > 0 && (wave % EliteEvery) == 0;

    /// <summary>
    /// Waves below 1 count as 1, so wave 1 gives 70 and wave 10 gives 160. EliteHealth triples that
    /// and adds 100, so elite wave 5 gives 430.
    /// </summary>
    public static double GruntHealth(int wave) => 60 + 10 * Math.Max(1, wave);
    public static double EliteHealth(int wave) => GruntHealth(wave) * 3 + 100;
    public static double Damage(int wave) => Math.Min(DamageCap, 0.5 + 0.06 * Math.Max(1, wave));
    /// <summary>
    /// Gives one card per three waves after the first: waves 1 to 3 give 0, 4 to 6 give 1, and wave
    /// 16 onward hits the cap of 5.
    /// </summary>
    public static int GruntCards(int wave) => Math.Min(5, (Math.Max(1, wave) - 1) / 3);
    /// <summary>
    /// Wave 1 allows 2 alive, wave 4 allows 3, and wave 12 onward reaches the cap of 5.
    /// </summary>
    public static int MaxAlive(int wave) => Math.Min(AliveCap, 2 + Math.Max(1, wave) / 4);
    /// <summary>
    /// The spawn gap shrinks by 0.1s per wave, from 3.1s at wave 1 to the 1.2s floor at wave 20.
    /// </summary>
    public static double Interval(int wave) => Math.Max(1.2, 3.2 - 0.1 * Math.Max(1, wave));

    // Variety without inventing new AI: from wave 7 every fifth slot is a
    // Brute, and from wave 4 every fourth slot is a Tiny.
    public static Build BuildFor(int wave, int slot)
    {
        // The Brute test comes first, so Brute wins any slot that fits both patterns.
        if (wave >= 7 && slot % 5 == 4) return Build.Brute;
        if (wave >= 4 && slot % 4 == 3) return Build.Tiny;
        return Build.Normal;
    }

    public static WaveSpec For(int wave)
    {
        // Wave numbers start at 1, and lower values throw.
        if (wave < 1) throw new ArgumentOutOfRangeException(nameof(wave));
        var list = new List<EnemySpec>();
        double dmg = Damage(wave);
        int normal = GruntCards(wave);
        bool elite = IsElite(wave);
        // Elite waves take one fewer regular than the 1 + 2w/3 rule (at most 11) to leave room for
        // the elite appended below. Other waves get 1 + 2w/3, capped at 12. Example: wave 5 gives
        // 3 regulars, and wave 4 also gives 3.
        int count = elite ? Math.Min(11, (wave * 2) / 3) : Math.Min(MaxEnemies, 1 + (wave * 2) / 3);
        for (int i = 0; i < count; i++)
        {
            var brain = Brain.Grunt;
            // Brains rotate by slot: from wave 6, slots 2, 5 and 8 are Marksmen, and from wave 3,
            // slots 1, 4 and 7 are Rushers, with the rest Grunts. The build below can still
            // override this.
            if (wave >= 6 && i % 3 == 2) brain = Brain.Marksman;
            else if (wave >= 3 && i % 3 == 1) brain = Brain.Rusher;
            var build = BuildFor(wave, i);
            // Brutes stand their ground; tinies are rushers by nature.
            if (build == Build.Tiny) brain = Brain.Rusher;
            else if (build == Build.Brute) brain = Brain.Grunt;
            // Health and damage both scale by build, and damage is capped again after scaling, so
            // a Brute on 1.2 base damage deals 1.4, not 1.62.
            list.Add(new EnemySpec(brain, GruntHealth(wave) * Builds.Health(build), Math.Min(DamageCap, dmg * Builds.Damage(build)), normal, false, build));
        }
        if (!elite && wave >= 4)
        {
            // Non-elite waves add a few extra tinies on top of their
            // regular count, each with a card fewer.
            int swarm = wave / 4;
            // Adds one extra tiny per four waves, stopping once the list holds 12. Example: wave 4
            // has 3 regulars plus 1 tiny, making 4 enemies.
            for (int s = 0; s < swarm && list.Count < MaxEnemies; s++)
                list.Add(new EnemySpec(Brain.Rusher, GruntHealth(wave) * Builds.Health(Build.Tiny), Math.Min(DamageCap, dmg * Builds.Damage(Build.Tiny)), Math.Max(0, normal - 1), false, Build.Tiny));
        }
        if (elite)
        {
            // On elite waves the elite comes last: a normal-build Marksman with 20% more damage
            // (capped) and two extra cards, up to 7.
            list.Add(new EnemySpec(Brain.Marksman, EliteHealth(wave), Math.Min(DamageCap, dmg * 1.2), Math.Min(7, normal + 2), true));
        }
        // Overtime is 40 plus 4 per enemy, counting at most MaxAlive of them. Example: wave 4 has
        // 4 enemies and MaxAlive 3, giving 52.
        return new WaveSpec(wave, list.AsReadOnly(), elite, 40 + 4 * Math.Min(list.Count, MaxAlive(wave)), MaxAlive(wave), Interval(wave));
    }

    // Rolls an enemy's cards from a seed: at most one weapon, perks it
    // does not already have, and vanilla cards otherwise.
    public static EnemyCards LoadoutFor(int cards, int seed)
    {
        // Seeded, so the same seed and card count give the same loadout.
        var rng = new Random(seed);
        var mine = Weapon.None;
        var vanilla = new List<string>();
        bool hasWeapon = false;
        for (int i = 0; i < cards; i++)
        {
            // 25% a weapon (only once), 30% a perk, otherwise a vanilla card.
            double r = rng.NextDouble();
            // Once a weapon is held, rolls under 0.25 fall through to the perk branch, which
            // raises the perk share from 30% to 55% for the remaining cards.
            if (r < 0.25 && !hasWeapon) { mine |= EnemyWeapons[rng.Next(EnemyWeapons.Length)]; hasWeapon = true; }
            else if (r < 0.55)
            {
                // Perks already held are filtered out so none repeats, and once all nine are held
                // the slot falls back to a vanilla card. Vanilla names may repeat. A card count of
                // zero or less gives no weapon and an empty list.
                var perks = EnemyPerks.Where(p => (mine & p) == 0).ToArray();
                if (perks.Length > 0) mine |= perks[rng.Next(perks.Length)];
                else vanilla.Add(EnemyVanilla[rng.Next(EnemyVanilla.Length)]);
            }
            else vanilla.Add(EnemyVanilla[rng.Next(EnemyVanilla.Length)]);
        }
        return new EnemyCards(mine, vanilla.AsReadOnly());
    }
    // Weapons an enemy can carry.
    public static readonly Weapon[] EnemyWeapons = { Weapon.Mines, Weapon.Sawblade, Weapon.LightningArc, Weapon.SplitterPods, Weapon.BoxLauncher, Weapon.Shockwave };
    // Perks an enemy can roll.
    public static readonly Weapon[] EnemyPerks = { Weapon.BreakawayArmour, Weapon.Porcupine, Weapon.Pacemaker, Weapon.HeavyCrown, Weapon.Paintball, Weapon.BlackPowder, Weapon.LastWord, Weapon.HotPotato, Weapon.DeadMansSwitch };
    // Vanilla cards an enemy can roll.
    public static readonly string[] EnemyVanilla = { "Big Bullet", "Bouncy", "Buckshot", "Quick Reload", "Poison", "Explosive Bullet", "Fast Balls", "Spray", "Homing", "Burst", "Barrage", "Brawler", "Huge", "Lifestealer", "Chase", "Cold Bullets", "Parasite", "Scavenger", "Tactical Reload", "Quick Shot", "Steady Shot", "Riccochet" };

    // Score counts waves cleared and enemies killed.
    public static int Score(int wavesCleared, int kills) => wavesCleared * 100 + kills * 10;
}

public sealed class EnemyCards
{
    /// <summary>
    /// Carries the rolled weapon and perk flags together as one combined Weapon value.
    /// </summary>
    public readonly Weapon Mine;
    public readonly IReadOnlyList<string> Vanilla;
    public EnemyCards(Weapon mine, IReadOnlyList<string> vanilla) { Mine = mine; Vanilla = vanilla; }
}

public sealed class WaveSpec
{
    public readonly int Number;
    public readonly IReadOnlyList<EnemySpec> Enemies;
    public readonly bool EliteWave;
    public readonly double Overtime;
    public readonly int MaxAlive;
    public readonly double Interval;
    /// <summary>
    /// Recomputed by summing on every read.
    /// </summary>
    public double TotalHealth => Enemies.Sum(e => e.Health);
    public WaveSpec(int number, IReadOnlyList<EnemySpec> enemies, bool eliteWave, double overtime, int maxAlive, double interval)
    { Number = number; Enemies = enemies; EliteWave = eliteWave; Overtime = overtime; MaxAlive = maxAlive; Interval = interval; }
}

// Mines are hazards, not targets the opponent has to hunt down.
public sealed class MineLifecycle
{
    public double BulletDamage { get; }
    public bool HasProximityTrigger { get; }
    public bool HasRemoteTrigger { get; }
    /// <summary>
    /// A mine starts Flying, and from there it is either consumed by a direct hit or lands and
    /// arms.
    /// </summary>
    public MineState State { get; private set; } = MineState.Flying;
    /// <summary>
    /// The time at which the mine becomes Armed. Only Land sets it.
    /// </summary>
    private double armedAt;

    /// <summary>
    /// Bullet damage is checked once here, so NaN or infinity throws at construction and negatives
    /// become 0.
    /// </summary>
    public MineLifecycle(double bulletDamage, bool proximity, bool remote)
    { BulletDamage = Rules.NonNegative(bulletDamage); HasProximityTrigger = proximity; HasRemoteTrigger = remote; }

    public double DirectHit()
    {
        // Only a mine still in flight can be hit directly. It is consumed at once, so a second hit
        // returns 0. With bullet damage 20 a direct hit pays 10.
        if (State != MineState.Flying) return 0;
        State = MineState.Consumed;
        return BulletDamage * Rules.MineDirectMultiplier;
    }

    public bool Land(double now)
    {
        // Landing a second time, or after a direct hit, is refused.
        if (State != MineState.Flying) return false;
        State = MineState.Arming;
        armedAt = now + Rules.MineArmDelay;
        return true;
    }

    public void Tick(double now)
    {
        // An Arming mine becomes Armed once now reaches armedAt, and other states are left alone.
        if (State == MineState.Arming && now >= armedAt) State = MineState.Armed;
    }

    public double Detonate(double now, bool remote)
    {
        Tick(now);
        // Ticks first so that a mine whose arming time has passed can blow in the same call. The
        // trigger must match the kind asked for: remote requests need HasRemoteTrigger and
        // proximity requests need HasProximityTrigger. With bullet damage 20 the blast pays 25,
        // once.
        if (State != MineState.Armed || (remote ? !HasRemoteTrigger : !HasProximityTrigger)) return 0;
        State = MineState.Consumed;
        return BulletDamage * Rules.MineBlastMultiplier;
    }

    /// <summary>
    /// Consumes the mine from any state, so later hits and detonations return 0.
    /// </summary>
    public void Expire() => State = MineState.Consumed;
}
