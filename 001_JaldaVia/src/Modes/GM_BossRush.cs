/*
 * Runs a boss rush as a chain of coroutines. Begin resets progress and runs the boss at Index,
 * while Retry runs the same boss again and counts the attempt. RunBoss announces and spawns the
 * boss, starts minion reinforcements on the authority, then hands off to the boss battle. While it
 * runs, Battle polls every frame for a lost team, a dead boss or a boss that never appeared.
 * Defeated and Lost both check the Transitioning flag, so only the first ending to fire runs.
 * Defeated either moves Index on to the next boss or, after the last boss, offers a replay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JaldaVia.Core;
using JaldaVia.Extras;
using JaldaVia.Runtime;
namespace JaldaVia.Modes
{
    // Boss rush: each boss has its own brain, health and cards.
    public sealed class GM_BossRush : TelletixMode
    {
        internal static GM_BossRush Instance;
        internal int Index;                       // which boss
        internal Player BossPlayer;               // the boss's player
        private Color _bossColor = Color.white;
        internal int Attempts;

        private int _reinforced;
        private int _minionColor;

        internal int Reinforced => _reinforced;

        protected override string Title => "BOSS RUSH";
        /// <summary>
        /// Clamping keeps a stale Index inside the roster. For example, Index 5 with three bosses
        /// yields the third boss.
        /// </summary>
        internal Core.Boss Spec => BossRules.Roster[Mathf.Clamp(Index, 0, BossRules.Roster.Count - 1)];

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }

        protected override IEnumerator Begin()
        {
            Index = 0;
            Kills = 0;
            Attempts = 0;
            yield return RunBoss();
        }

        protected override IEnumerator Retry()
        {
            Attempts++;
            yield return RunBoss();
        }

        private IEnumerator RunBoss()
        {
            // Defeated and Lost return early while this flag is set, so clearing it lets this
            // fight end. Nulling BossPlayer makes Battle look up the new boss.
            Transitioning = false;
            BossPlayer = null;
            var boss = Spec;

            yield return Coop.StartFight(this);

            int colorId = Enemies.ColorFor(boss.Color);
            _bossColor = Enemies.SkinColor(colorId);

            ModeHud.Hide();
            Announce(boss.Name, Color.Lerp(_bossColor, Color.white, 0.35f));
            ModeHud.Banner($"BOSS {Index + 1} OF {BossRules.Roster.Count}", new Color(1f, 1f, 1f, 0.85f), 2.4f);
            Sfx.Play(Sfx.BossRoar, 0.7f);
            yield return Wait(1.1f);

            yield return SpawnBoss(boss, colorId);

            // Nothing showed up; try once more.
            if (Util.IsAuthority() && Enemies.ActiveCount == 0)
            {
                Plugin.Warn($"{boss.Name} spawned nothing; trying again.");
                yield return SpawnBoss(boss, colorId);
            }
            // On non-authority clients SpawnBoss never sets BossPlayer through the spawn callback,
            // so fall back to the first enemy flagged as a boss.
            if (BossPlayer == null)
                BossPlayer = Enemies.All.Where(e => e.Boss).Select(e => e.Player).FirstOrDefault();

            RefreshHud();
            yield return Coop.Engage(this);

            if (Util.IsAuthority()) StartCoroutine(Reinforce(boss));
            yield return Coop.BossBattle(this);
        }

        private IEnumerator SpawnBoss(Boss boss, int colorId)
        {
            // Non-authority clients spawn nothing and only wait one second.
            if (!Util.IsAuthority()) { yield return Wait(1f); yield break; }

            var taken = new List<Vector2>();
            Vector2 pos = Enemies.FindSpawn(taken);
            taken.Add(pos);
            var cards = new EnemyCards(boss.Cards, boss.Vanilla);

            // The callback stores the spawned player in BossPlayer once the spawn finishes, which
            // may be after this coroutine returns.
            StartCoroutine(Enemies.Spawn(boss.Brain, (float)boss.Health, (float)boss.Damage, cards, pos, colorId,
                true, false, false,
                p => BossPlayer = p));

            _reinforced = 0;
            // Minions take the colour index eight steps away from the boss's. Boss colour 10 gives
            // 18, and 26 gives 18 as well, because 34 would reach 32.
            _minionColor = Enemies.ColorFor(boss.Color + 8 >= 32 ? boss.Color - 8 : boss.Color + 8);

            // Waits up to four seconds for an active enemy. Real time is used, so a slowed time
            // scale does not stretch the wait.
            float until = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < until && Enemies.ActiveCount < 1) yield return null;
        }

        private IEnumerator Reinforce(Boss boss)
        {
            // The cap limits minions for the whole fight, and a cap of zero or less means no
            // reinforcements.
            int cap = BossRules.Reinforcements(boss);
            if (cap <= 0) yield break;
            // The first minion can appear six seconds in at the earliest, and later ones come at
            // least fourteen seconds apart.
            float next = Time.time + 6f;

            while (Battling && !Transitioning && _reinforced < cap)
            {
                // Only minions whose players are still alive count toward the boss.Minions limit,
                // and nothing spawns after the boss dies.
                int alive = Enemies.All.Count(e => e.Minion && e.Player != null && !e.Player.data.dead);
                if (Time.time >= next && alive < boss.Minions && BossPlayer != null && !BossPlayer.data.dead)
                {
                    next = Time.time + 14f;
                    Vector2 p = Enemies.FindSpawn(Enemies.All
                        .Where(e => e.Active && e.Player != null && Util.Alive(e.Player))
                        .Select(e => (Vector2)e.Player.transform.position).ToList());
                    // The loadout seed changes per boss and per minion. For example, boss index 2
                    // with two earlier minions gives 2*31+2 = 64.
                    StartCoroutine(Enemies.Spawn(Brain.Rusher, 90f, 0.6f,
                        WaveRules.LoadoutFor(1, Index * 31 + _reinforced), p, _minionColor,
                        false, false, true, build: Build.Tiny, done: null));
                    _reinforced++;
                    if (_reinforced == 1) ModeHud.Banner("REINFORCEMENTS", new Color(1f, 0.6f, 0.4f), 1.6f);
                }
                yield return null;
            }
        }

        internal IEnumerator Battle()
        {
            // Gives a three-second grace period in which a missing BossPlayer is not yet treated
            // as a failed spawn.
            float began = Time.time;
            ResetStalemate();
            while (Battling)
            {
                if (BossPlayer == null)
                    BossPlayer = Enemies.All.Where(e => e.Boss).Select(e => e.Player).FirstOrDefault();
                RefreshHud();

                // Losses are checked before the boss's death, so if both happen in the same frame
                // the run counts as lost.
                if (HumansDead()) { yield return Lost(); yield break; }

                // If no boss exists after three seconds, the fight ends as an uncounted defeat,
                // which skips that boss.
                if (BossPlayer == null && Time.time - began > 3f) { yield return Defeated(false); yield break; }
                if (BossPlayer != null && BossPlayer.data.dead) { yield return Defeated(true); yield break; }

                StalemateStep(BossRules.OvertimeAfter);
                yield return null;
            }
        }

        protected internal override void RefreshHud()
        {
            // Skips drawing during transitions, and also when no fight is running and no boss is
            // known.
            if (Transitioning || (!Battling && BossPlayer == null)) return;

            float frac = 0f;
            // Guards against a zero maxHealth and shows a dead boss as empty. For example, 150
            // health of 600 gives 0.25.
            if (BossPlayer != null && BossPlayer.data != null && BossPlayer.data.maxHealth > 0f)
                frac = BossPlayer.data.dead ? 0f : Mathf.Clamp01(BossPlayer.data.health / BossPlayer.data.maxHealth);

            var minions = Enemies.All.Where(e => e.Minion).ToList();
            ModeHud.ShowBoss(Spec.Name, _bossColor, frac, Index + 1, BossRules.Roster.Count,
                PipColors(minions), minions.Count(m => m.Player != null && !m.Player.data.dead), InOvertime);
        }

        internal IEnumerator Defeated(bool counted)
        {
            // Setting the flag first stops a second Defeated or Lost from running in parallel.
            if (Transitioning) yield break;
            Transitioning = true;
            InOvertime = false;
            Enemies.KillMinions();

            // Any exception from the slow-down is ignored, so the ending sequence still runs.
            try { TimeHandler.instance.DoSlowDown(); } catch { }
            Sfx.Play(Sfx.BossDown, 0.7f);
            if (BossPlayer != null) Fx.Burst(BossPlayer.transform.position, 8f, _bossColor);
            ModeHud.Flash();

            // down is the one-based number of the boss just ended, so the run is won when it
            // reaches the roster count.
            int down = Index + 1;
            if (!counted) Plugin.Warn($"{Spec.Name} could not be spawned; skipping it.");
            // A skipped boss is not counted, so it updates neither BestBoss nor Clears.
            if (counted && down > Records.BestBoss) Records.BestBoss = down;

            bool last = down >= BossRules.Roster.Count;
            Announce(last ? "VICTORY!" : "BOSS DEFEATED",
                last ? new Color(1f, 0.85f, 0.3f) : new Color(0.55f, 1f, 0.55f));

            yield return EndPoint(last);
            yield return Wait(1.2f);

            ModeHud.Hide();
            Enemies.ClearAll();
            BossPlayer = null;

            if (last)
            {
                if (counted) Records.Clears++;
                StartCoroutine(GameOverSound(true));
                // No retries gives "FLAWLESS RUN". One retry reads "1 RETRY", and three read "3
                // RETRIES".
                ModeHud.Banner(Attempts == 0 ? "FLAWLESS RUN" : $"CLEARED WITH {Attempts} RETR{(Attempts == 1 ? "Y" : "IES")}",
                    new Color(1f, 0.85f, 0.3f), 4f);
                yield return Wait(2.5f);
                Coop.AskRetry(this, "PLAY AGAIN?", () => StartCoroutine(Restart(false)), ToMenu);
            }
            else
            {
                // RunBoss clears Transitioning again, so the next fight can end normally.
                Index++;
                yield return NextMapWithPick(true);
                yield return RunBoss();
            }
        }

        internal IEnumerator Lost()
        {
            if (Transitioning) yield break;
            Transitioning = true;
            try { TimeHandler.instance.DoSlowDown(); } catch { }
            StartCoroutine(GameOverSound(false));
            Announce("DEFEATED", new Color(1f, 0.35f, 0.3f));
            yield return EndPoint(false);
            ModeHud.Hide();
            ModeHud.Banner($"BY {Spec.Name}", _bossColor, 3f);
            yield return Wait(2.5f);

            // Enemies and BossPlayer are cleared before the prompt, so either choice starts from
            // an empty arena.
            Enemies.ClearAll();
            BossPlayer = null;
            Coop.AskRetry(this, "RETRY BOSS?", () => StartCoroutine(Restart(true)), ToMenu);
        }
    }
}
