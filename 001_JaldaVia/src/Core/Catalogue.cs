/*
 * Declares the shared enums: item tiers, enemy brains and builds, bullet delivery shapes, beam and
 * mine states, and the Weapon flag set. Enums without explicit values number from 0 in declaration
 * order, so reordering their members changes every stored or compared value.
 */
using System;
using UnityEngine;

namespace JaldaVia.Core
{
    /// <summary>
    /// Rare is 0, VeryRare is 1, Common is 2 and Uncommon is 3, so default(Tier) is Rare, not
    /// Common.
    /// </summary>
    public enum Tier { Rare, VeryRare, Common, Uncommon }
    public enum Brain { Grunt, Rusher, Marksman }
    public enum Build { Normal, Tiny, Brute }

    /// <summary>
    /// Bullet shape.
    /// </summary>
    public enum Delivery { Projectile, Beam, PiercingRay, ShortArc }

    /// <summary>
    /// The explicit numbers keep each state's value fixed even if the members are reordered; the
    /// same holds for MineState below.
    /// </summary>
    public enum BeamState { Ready = 0, Firing = 1, Reloading = 2 }
    public enum MineState { Flying = 0, Arming = 1, Armed = 2, Consumed = 3 }

    /// <summary>
    /// Each named member occupies a single bit from 0 to 48, so sets combine with bitwise OR and
    /// are tested with AND. The long base type gives 64 bits, which leaves room for the unnamed
    /// bits 49 to 59 that the card classes cast.
    /// </summary>
    [Flags]
    public enum Weapon : long
    {
        /// <summary>
        /// Means no bits are set. Enum.HasFlag(None) is always true, so check for None with an
        /// equality test.
        /// </summary>
        None = 0,
        Laser = 1L << 0,
        Mines = 1L << 1,
        Harpoon = 1L << 2,
        Sawblade = 1L << 3,
        LightningArc = 1L << 4,
        GravityWell = 1L << 5,
        SplitterPods = 1L << 6,
        RemoteCharges = 1L << 7,
        Railgun = 1L << 8,
        ChargeCannon = 1L << 9,
        BoxLauncher = 1L << 10,
        Shockwave = 1L << 11,
        Bipolar = 1L << 12,
        BlackHoleRound = 1L << 13,
        BreakawayArmour = 1L << 14,
        DeadMansSwitch = 1L << 15,
        Porcupine = 1L << 16,
        BorrowedCover = 1L << 17,
        EmergencyExit = 1L << 18,
        Counterweight = 1L << 19,
        Pickpocket = 1L << 20,
        EmergencyUnzip = 1L << 21,
        MovingDay = 1L << 22,
        ReloadRelay = 1L << 23,
        HostileArchitecture = 1L << 24,
        HotPotato = 1L << 25,
        ReversePickpocket = 1L << 26,
        Frictionless = 1L << 27,
        Pacemaker = 1L << 28,
        UnfinishedBusiness = 1L << 29,
        HeavyCrown = 1L << 30,
        Kickflip = 1L << 31,
        BulletRider = 1L << 32,
        ContactSport = 1L << 33,
        KineticHammer = 1L << 34,
        Paintball = 1L << 35,
        BlackPowder = 1L << 36,
        WreckingBall = 1L << 37,
        Featherfall = 1L << 38,
        SkatingRink = 1L << 39,
        Passenger = 1L << 40,
        Headroom = 1L << 41,
        LastWord = 1L << 42,
        VacuumChamber = 1L << 43,
        Stilts = 1L << 44,
        Catapult = 1L << 45,
        Handshake = 1L << 46,
        Plunge = 1L << 47,
        Katana = 1L << 48
    }
}
