namespace JaldaVia.Runtime
{
    using System.Collections.Generic;
    using UnityEngine;

    // Per-player bookkeeping for the cards' passives.
    internal sealed class LifeState
    {
        /// <summary>
        /// Starts false and is only set by the card code that uses it.
        /// </summary>
        internal bool ShellUsed;          // Turtle Shell: charged, not yet fired
        internal bool ExitUsed;           // Role Playing: exit granted, not yet used
        internal bool UnzipUsed;          // Zip It: revive granted, not yet used
        internal bool HasMark;            // Porcupine: carousel mark dropped
        internal Vector2 Mark;
        internal GameObject MarkFx;
        internal int Quills;
        internal readonly List<SpriteRenderer> QuillFx = new List<SpriteRenderer>();
        internal readonly List<Vector2> Marks = new List<Vector2>();   // multi-mark (any level)
        internal readonly List<GameObject> MarkSprites = new List<GameObject>();
        /// <summary>
        /// Starts armed, so the first washout can save the player without any setup.
        /// </summary>
        internal bool PotatoArmed = true; // Mashed Potatoes: the saving washout is ready
        /// <summary>
        /// Starts far in the past so the first absorb plays its sound at once.
        /// </summary>
        internal float LastStoreSound = -99f; // ARM armour "absorbed" sound throttle
        internal float Stored;            // CE-converted damage held in reserve
        internal float SpeedDelta;        // total movement-speed change from held stats (exact reversal)
        internal bool Dud;                // holds collapsed the CE output
        // Ammo/reload hold chain state, tracked across frames.
        internal float BlockHeldFor;      // Block already pressed when the run started
        internal bool MarkedThisHold;     // a charged porcupine mark already dropped this hold
        internal bool WasReloading;       // reload state last frame - for the tock sound on finish
        /// <summary>
        /// Starts far in the past so the first hurt is never treated as a recent one.
        /// </summary>
        internal float LastHurt = -99f;
    }
}
