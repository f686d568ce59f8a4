using BepInEx.Configuration;

namespace JaldaVia.Modes
{
    // High scores and lifetime stats for the menu. Backed by BepInEx config entries when the
    // shared plugin has them (so they persist between sessions) and by session-only memory
    // when it has not.
    internal static class Records
    {
        /// <summary>
        /// Reads prefer the config entry when it exists. Writes always update the memory copy as
        /// well, so both agree after any set.
        /// </summary>
        internal static int BestWave
        {
            get { return Plugin.BestWave != null ? Plugin.BestWave.Value : _bestWave; }
            set { if (Plugin.BestWave != null) Plugin.BestWave.Value = value; _bestWave = value; }
        }
        internal static int BestBoss
        {
            get { return Plugin.BestBoss != null ? Plugin.BestBoss.Value : _bestBoss; }
            set { if (Plugin.BestBoss != null) Plugin.BestBoss.Value = value; _bestBoss = value; }
        }
        internal static int Clears
        {
            get { return Plugin.BossClears != null ? Plugin.BossClears.Value : _clears; }
            set { if (Plugin.BossClears != null) Plugin.BossClears.Value = value; _clears = value; }
        }
        static int _bestWave, _bestBoss, _clears;
    }
}
