/*
 * Registers the Waves mode's menu entry, handing its fixed Id and description to SoloHandler typed
 * on GM_Waves.
 */
namespace JaldaVia.Modes
{
    /// <summary>The Waves mode's menu row (solo-or-co-op).</summary>
    public sealed class WavesHandler : SoloHandler<GM_Waves>
    {
        internal const string Id = "Waves";

        public WavesHandler() : base(Id, "Survival, solo or 2-4 player co-op. Fight wave after wave of bots that pick up cards as they go. Pick a card after every wave.")
        {
        }
    }
}
