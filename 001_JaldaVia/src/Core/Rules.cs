/*
 * Holds the fixed balance numbers and the card catalogue, and derives per-shot behaviour from a
 * combined Weapon flag set: which delivery a shot uses, its damage multiplier, magazine size, base
 * reload, whether it may split and how many hazards it may keep. Every method is a pure function
 * of its arguments, so callers can ask in any order and share no state. Laser is tested first in
 * GetDelivery and BaseReload, so it takes precedence there. Values handed in from the ordinary
 * weapon pass through NonNegative or Math.Max before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaVia.Core;

public static class Rules
{
    public const double BaseHealth = 100;
    public const double LaserBaseDuration = 5;
    public const double LaserReload = 5;
    /// <summary>
    /// Base beam damage per second is about 33.33, so a plain 5s beam deals about 166.7 in total.
    /// </summary>
    public const double LaserBaseDps = 100d/3d;
    public const double GravityDuration = 0.5;
    public const double MineDirectMultiplier = 0.5;
    public const double MineBlastMultiplier = 1.25;
    /// <summary>
    /// These three describe the splitter pod. Of them, DamageMultiplier here reads only
    /// SplitChildMultiplier, which it applies when splitChild is true.
    /// </summary>
    public const double SplitDelay = 0.8;
    public const int SplitChildren = 6;
    public const double SplitChildMultiplier = 0.25;
    public const double SawDuration = 5;
    public const double MineFuse = 15;
    public const double SawHitMultiplier = 0.4;
    public const double LightningMultiplier = 0.6;
    public const double RailWindup = 1.0;
    public const double ChargeTime = 2;
    /// <summary>
    /// Equals what ChargeMultiplier returns at or beyond ChargeTime (1 + 1.5), though
    /// ChargeMultiplier computes that from its own factor rather than reading this constant.
    /// </summary>
    public const double FullChargeMultiplier = 2.5;
    public const int RemoteLimit = 4;
    // Relative odds inside each rarity:
    // 2.5% of Very Rare and 10% of Rare.
    public const double VeryRareRelativeWeight = 0.025;
    public const double RareRelativeWeight = 0.10;
    /// <summary>
    /// Delay that MineLifecycle.Land adds before a landed mine becomes Armed.
    /// </summary>
    public const double MineArmDelay = 0.4;
    public const int MineLimit = 8;
    public const double SurfaceSpawnInterval = 0.5;
    public const double SawTargetInterval = 0.25;

    /// <summary>
    /// The catalogue is wrapped read-only so callers cannot swap entries. Each entry pairs one
    /// Weapon flag with its display name, rarity tier and player-facing text. No rule method here
    /// reads the text, so changing a constant does not update it.
    /// </summary>
    public static readonly IReadOnlyList<Card> Cards = global::System.Array.AsReadOnly(new Card[]
    {
        new(Weapon.Laser, "Laser", Tier.VeryRare, "5s beam, then 5s reload. Each extra projectile adds 1s and multiplies DPS by 0.9. Bounces become reflections. Other cards reshape the beam."),
        new(Weapon.Mines, "Mines", Tier.Uncommon, "Direct hits consume the mine for 50% bullet damage. Floor mines detonate on proximity for 125%."),
        new(Weapon.Harpoon, "Harpoon", Tier.Uncommon, "Pull hit opponents towards you; hitting terrain pulls you towards the anchor. One-shot magazine; 3s base reload."),
        new(Weapon.Sawblade, "Sawblade", Tier.Uncommon, "A blade follows terrain for 4s. Deals 40% bullet damage per contact with a per-target cooldown."),
        new(Weapon.LightningArc, "Lightning Arc", Tier.Uncommon, "Short-range electrical attack; chains a weaker arc to a nearby opponent. 40% less damage."),
        new(Weapon.GravityWell, "Gravity Well", Tier.Rare, "An anchored orb pulls players and projectiles for 0.5s, then bursts. One-shot magazine; pulls its owner too."),
        new(Weapon.SplitterPods, "Splitter Pods", Tier.Rare, "After 0.8s a harmless pod releases six radial children, each dealing 25% bullet damage. Children cannot split again."),
        new(Weapon.RemoteCharges, "Remote Charges", Tier.Rare, "Plant up to four charges. A successful block activation detonates them for 125% bullet damage each."),
        new(Weapon.Railgun, "Railgun", Tier.VeryRare, "One piercing ray per magazine after a visible 1s wind-up."),
        new(Weapon.ChargeCannon, "Charge Cannon", Tier.Rare, "Hold fire up to 2s to charge. Full charge deals 250% damage and consumes the magazine. Slower movement while charging."),
        new(Weapon.BoxLauncher, "Box Launcher", Tier.Uncommon, "Fires crates that smash into players, then land as solid terrain for 10s."),
        new(Weapon.Shockwave, "Shockwave", Tier.Rare, "Impacts release an expanding wave that throws players and bullets away."),
        new(Weapon.Bipolar, "Bipolar", Tier.VeryRare, "A real second player joins each battle on your team with a copy of your cards. It walks, jumps, aims, blocks and fires when you do, has its own health and dies when you die."),
        new(Weapon.BlackHoleRound, "Black Hole Round", Tier.VeryRare, "A slow, heavy orb that sucks in nearby bullets and drags enemies along, slamming them into whatever it hits."),
        new(Weapon.BreakawayArmour, "Breakaway Armour", Tier.Uncommon, "A hit over 25% of your max health sheds a shell: the hit is halved and you're launched away. One shell per life."),
        new(Weapon.DeadMansSwitch, "Dead Man's Switch", Tier.Common, "Taking damage arms a pulse for 0.75s. Blocking in that window pushes nearby enemies and bullets away."),
        new(Weapon.Porcupine, "Porcupine Principle", Tier.Uncommon, "Bullets that hit you leave shards (max 6). Your next block fires them outward for 8% max health each. Resets each round."),
        new(Weapon.BorrowedCover, "Borrowed Cover", Tier.Common, "Blocking on the ground pulls up a slab of cover in front of you for 2s. It stops your shots too."),
        new(Weapon.EmergencyExit, "Emergency Exit", Tier.Rare, "Hold block to mark a spot. Your next lethal hit returns you there with 1 HP. Once per life."),
        new(Weapon.Counterweight, "Counterweight", Tier.Common, "Absorbs part of incoming knockback. Your next jump releases it as extra lift. Slower while storing."),
        new(Weapon.Pickpocket, "Pickpocket", Tier.Common, "Passing close to an opponent takes one loaded round from them. 3s per opponent; never their last round."),
        new(Weapon.EmergencyUnzip, "Emergency Unzip", Tier.Rare, "A lethal hit splits you in two. Reach your other half within 3s to reform with 20% health. Once per life."),
        new(Weapon.MovingDay, "Moving Day", Tier.Common, "Blocking against a wall slides you along it and around the next corner, ceilings included."),
        new(Weapon.ReloadRelay, "Reload Relay", Tier.Common, "Reloading ejects a glowing magazine into the arena. Catch it to finish the reload at once."),
        new(Weapon.HostileArchitecture, "Hostile Architecture", Tier.Uncommon, "Two shots into terrain mark two points. Blocking builds a temporary solid bridge between them."),
        new(Weapon.HotPotato, "Hot Potato", Tier.Rare, "First hit after reloading sticks a 5s bomb on the target. Touching another player passes it on."),
        new(Weapon.ReversePickpocket, "Reverse Pickpocket", Tier.Common, "Passing through an opponent loads a dud: their next shot is confetti and a hard recoil."),
        new(Weapon.Frictionless, "Frictionless", Tier.Uncommon, "Your movement leaves a short trail of slippery terrain. Anyone touching it keeps sliding until they leave it."),
        new(Weapon.Pacemaker, "Dance Dance", Tier.Uncommon, "Arrows fall towards a line above your head. Hold S and press each arrow's direction as it lands to heal; a streak heals more."),
        new(Weapon.UnfinishedBusiness, "Unfinished Business", Tier.Rare, "After dying, you briefly steer one moving piece of the arena and can ram it into your opponent."),
        new(Weapon.HeavyCrown, "Heavy Crown", Tier.Uncommon, "The player with the most health is heavier: harder to knock back, but slower and worse at jumping. The crown moves as health changes."),
        new(Weapon.Kickflip, "Kickflip", Tier.Rare, "Jump beside an enemy projectile to kick off it: you launch perpendicular to its path and it is deflected. Mistime it and it hits you."),
        new(Weapon.BulletRider, "Bullet Rider", Tier.VeryRare, "Hold jump while firing to ride your first projectile. Let go of jump to dismount with its momentum."),
        new(Weapon.ContactSport, "Contact Sport", Tier.Rare, "Colliding with an opponent swaps your velocities: rush into them to send them flying while you stop."),
        new(Weapon.KineticHammer, "Kinetic Hammer", Tier.Rare, "Your shot becomes a big hammer swing that also shoves terrain. Bullet damage and fire rate scale it; landing sends a 25% quake."),
        new(Weapon.Paintball, "Paintball", Tier.Rare, "A rapid paintball gun: less damage, faster fire, more ammo. Hits turn enemies your colour and your shots curve towards them. Blocking washes it off."),
        new(Weapon.BlackPowder, "Black Powder", Tier.Rare, "Your shots leave a powder trail for 6s. Any other bullet through it sets it burning along its length. Stacks make a bigger trail."),
        new(Weapon.WreckingBall, "Wrecking Ball", Tier.VeryRare, "Your weapon becomes a wrecking ball on a chain that obeys gravity and your momentum. Fire to fling it out for 1s before it swings back. It never hurts you and blocks enemy shots."),
        new(Weapon.Featherfall, "Featherfall", Tier.Rare, "Hold jump in the air to glide. Steer with A and D; let go or hold S to drop."),
        new(Weapon.SkatingRink, "Skating Rink", Tier.VeryRare, "You glide over any surface like ice: speed keeps building, uphill included, and carries. Hold S or push the other way to stop."),
        new(Weapon.Passenger, "Passenger", Tier.Rare, "Standing on a moving crate or platform adds its momentum to your next jump. Heavier machinery launches you further."),
        new(Weapon.Headroom, "Headroom", Tier.Rare, "Walk on walls and ceilings: jump into a ceiling or push into a wall to stick, W/S to climb, A/D along ceilings. Firing lets go."),
        new(Weapon.LastWord, "Last Word", Tier.Rare, "The last round in your magazine gains a bonus for every earlier shot that missed. A hit resets the bonus."),
        new(Weapon.VacuumChamber, "Vacuum Chamber", Tier.VeryRare, "Shots leave a wind tunnel for 5s with arrows showing the way. Step in and you are carried at the bullet's speed; crates and props are dragged along too."),
        new(Weapon.Stilts, "Stilts", Tier.Rare, "Hold W on the ground to rise on stilts above low shots in a fraction of a second (Space still jumps). Your legs can be shot and you move slowly."),
        new(Weapon.Catapult, "Catapult", Tier.Rare, "Hold S on or beside movable terrain for 0.9s to throw it away from you. Longer holds throw harder."),
        new(Weapon.Handshake, "Handshake", Tier.VeryRare, "Touching an opponent trades one random card each way. The trade lasts for the rest of the game or until the next handshake."),
        new(Weapon.Plunge, "Plunge", Tier.Rare, "Hold S in the air to slam straight down on a dagger for 50% of your bullet damage. The blade blocks bullets from below and landing blasts everyone nearby. 8 second cooldown."),
        new(Weapon.Katana, "Katana", Tier.Rare, "Your gun becomes a sheathed katana. Fire to draw and slash for 130% bullet damage; slash just as a bullet arrives to send it back and ready the blade again. Otherwise the next draw waits for your reload time. Gun cards that can't apply turn into sword stats. With Laser it becomes a laser katana: every slash is a laser sweep that deals the whole beam's damage at once.")
    });

    /// <summary>
    /// True only when every bit of card is set in flags, so passing a combination demands all of
    /// them. Weapon.None always yields true because its mask is zero.
    /// </summary>
    public static bool Has(Weapon flags, Weapon card) => (flags & card) == card;

    /// <summary>
    /// Counts projectiles beyond the first, floored at zero: 3 gives 2, while 1, 0 or a negative
    /// count give 0.
    /// </summary>
    public static int ExtraProjectiles(int totalProjectiles) => Math.Max(0, totalProjectiles - 1);

    /// <summary>
    /// Each extra projectile adds one second: 3 projectiles give 5 + 2 = 7 seconds.
    /// </summary>
    public static double LaserDuration(int totalProjectiles)
        => LaserBaseDuration + ExtraProjectiles(totalProjectiles);

    /// <summary>
    /// Compounds a 0.9 factor per extra projectile, then scales by the multiplier after
    /// NonNegative, which clamps negatives to 0 and throws on NaN or infinity. Example: 3
    /// projectiles at multiplier 1 give 33.33 * 0.81 = 27 DPS, or 189 over the 7s beam.
    /// </summary>
    public static double LaserDps(int totalProjectiles, double ordinaryDamageMultiplier)
        => LaserBaseDps * Math.Pow(0.9d, ExtraProjectiles(totalProjectiles)) * NonNegative(ordinaryDamageMultiplier);

    /// <summary>
    /// Linear from 1 with no hold to 2.5 at ChargeTime or longer, and negative holds clamp to 1.
    /// Example: holding for 1 second gives 1 + 1.5 * 0.5 = 1.75.
    /// </summary>
    public static double ChargeMultiplier(double heldSeconds)
        => 1 + (1.5d * Clamp(heldSeconds / ChargeTime, 0, 1));

    /// <summary>
    /// Guards inputs that must be finite: NaN and both infinities throw instead of flowing into
    /// damage or reload math.
    /// </summary>
    public static double NonNegative(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(nameof(value));
        return Math.Max(0, value);
    }

    /// <summary>
    /// Pulls value into the range [min, max]. If min exceeds max the result is min, because the
    /// outer Max is applied last.
    /// </summary>
    public static double Clamp(double value, double min, double max)
        => Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// Precedence is fixed: Laser beats Railgun, which beats Lightning Arc. With none of them the
    /// shot is an ordinary projectile.
    /// </summary>
    public static Delivery GetDelivery(Weapon cards)
    {
        if (Has(cards, Weapon.Laser)) return Delivery.Beam;
        if (Has(cards, Weapon.Railgun)) return Delivery.PiercingRay;
        if (Has(cards, Weapon.LightningArc)) return Delivery.ShortArc;
        return Delivery.Projectile;
    }

    public static double DamageMultiplier(Weapon cards, double chargeSeconds, bool splitChild)
    {
        // The factors multiply: a 1s charge with Lightning Arc on a split child gives 1.75 * 0.6 *
        // 0.25 = 0.2625.
        double result = Has(cards, Weapon.ChargeCannon) ? ChargeMultiplier(chargeSeconds) : 1;
        if (Has(cards, Weapon.LightningArc)) result *= LightningMultiplier;
        if (splitChild) result *= SplitChildMultiplier;
        return result;
    }

    public static int Magazine(Weapon cards, int ordinaryMagazine)
    {
        // Any one of these cards forces a single-round magazine, because unlike Has the != 0 test
        // matches on any bit rather than all of them. Otherwise the ordinary magazine is used but
        // never below 1, so a size of 0 or less becomes 1.
        var singleShot = Weapon.Laser | Weapon.Harpoon | Weapon.GravityWell | Weapon.Railgun;
        return (cards & singleShot) != 0 ? 1 : Math.Max(1, ordinaryMagazine);
    }

    public static double BaseReload(Weapon cards, double ordinaryReload)
    {
        // Laser is checked before Harpoon, so holding both reloads in 5s. Harpoon alone gives a
        // fixed 3s, and only the fallback validates ordinaryReload.
        if (Has(cards, Weapon.Laser)) return LaserReload;
        if (Has(cards, Weapon.Harpoon)) return 3;
        return NonNegative(ordinaryReload);
    }

    /// <summary>
    /// Only first-generation projectiles (generation 0) split, so children spawned from a pod can
    /// never split again.
    /// </summary>
    public static bool CanSplit(Weapon cards, int generation)
        => Has(cards, Weapon.SplitterPods) && generation == 0;

    /// <summary>
    /// Remote Charges lowers the cap to 4 even if Mines is also held. Without it the cap is 8.
    /// </summary>
    public static int HazardLimit(Weapon cards)
        => Has(cards, Weapon.RemoteCharges) ? RemoteLimit : MineLimit;
}

/// <summary>
/// An immutable catalogue entry whose readonly fields are set once by the constructor.
/// </summary>
public sealed class Card
{
    public readonly Weapon Weapon;
    public readonly string Name;
    public readonly Tier Tier;
    public readonly string Description;
    public Card(Weapon weapon, string name, Tier tier, string description)
    { Weapon = weapon; Name = name; Tier = tier; Description = description; }
}
