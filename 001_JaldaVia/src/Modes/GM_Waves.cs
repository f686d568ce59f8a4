/*
 * Runs an endless wave-survival mode in which each wave's enemy list comes from the wave rules and
 * is fed into the fight in stages. RunWave resets per-wave state, announces the wave and spawns a
 * small opening batch; then, on the authority only, Trickle keeps spawning the rest while the
 * shared battle loop decides between clear, loss and stalemate. The spawn cursor, the in-flight
 * count and the current spec are shared between these coroutines, and Trickle stops as soon as the
 * spec it was given is replaced. Cleared chains straight into the next wave, while Lost offers a
 * retry.
 */
using System.Linq;
using JaldaVia.Extras;
using JaldaVia.Runtime;

namespace JaldaVia.Modes
{
    public sealed class GM_Waves : TelletixMode
    {
        internal static GM_Waves Instance;
        internal int Wave = 0;
        /// <summary>
        /// The stored best wave at the start of the run, and the kill count once the current wave's
        /// title card has finished.
        /// </summary>
        int _startBest, _killsAtStart;
        /// <summary>
        /// Index of the next entry in the spec's enemy list to spawn, and the number of SpawnOne
        /// calls started but not yet finished.
        /// </summary>
        internal int _next = 0, _inFlight = 0;
        int _total = 0;
        float _lastSpawn;
        readonly System.Random _seed = new System.Random();
        /// <summary>
        /// Null between waves so that Pending reads 0, and compared by reference in Trickle so that
        /// an older loop ends when a new wave begins.
        /// </summary>
        Core.WaveSpec _spec;

        // spots enemies were sent to recently, so enemies spawned close
        // together in time do not land on the same spot
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector2>> _recentSpots = new();

        protected override string Title => "WAVES";

        // everything still to beat: alive, in flight, or not spawned yet
        internal int Remaining => Pending + Enemies.AliveCount;
        /// <summary>
        /// Unspawned entries plus in-flight spawns; for example, 10 enemies with _next at 4 and one
        /// in flight gives 6 + 1 = 7.
        /// </summary>
        internal int Pending => _spec == null ? 0 : System.Math.Max(0, _spec.Enemies.Count - _next) + _inFlight;
        internal int Total => _total;

        protected override void Awake() { base.Awake(); Instance = this; }

        protected override System.Collections.IEnumerator Begin()
        {
            Wave = 0;
            Kills = 0;
            _startBest = Records.BestWave;
            yield return RunWave(1);
        }

        protected override System.Collections.IEnumerator Retry() { yield return Begin(); }

        System.Collections.IEnumerator RunWave(int n)
        {
            Wave = n;
            _next = 0;
            _inFlight = 0;
            // Clearing the spec here is what stops any Trickle still running from the previous
            // wave.
            _spec = null;
            ResetStalemate();
            Transitioning = false;

            var spec = Core.WaveRules.For(n);
            yield return Coop.StartFight(this);
            RefreshHud();

            Announce("WAVE " + n, spec.EliteWave ? new UnityEngine.Color(1f, 0.55f, 0.2f) : UnityEngine.Color.white);
            Sfx.Play(Sfx.WaveHorn, 0.65f);

            ModeHud.Banner(spec.EliteWave
                ? "ELITE WAVE  " + spec.Enemies.Count + " ENEMIES"
                : spec.Enemies.Count == 1 ? "1 ENEMY" : spec.Enemies.Count + " ENEMIES",
                spec.EliteWave ? new UnityEngine.Color(1f, 0.55f, 0.2f) : new UnityEngine.Color(1f, 1f, 1f, 0.85f), 2.2f);
            yield return Wait(0.9f);

            // kills are counted from here, after the title card
            _killsAtStart = Kills;

            yield return SpawnOpening(spec);
            // The opening is retried only once, and only on the authority; resetting _next also
            // makes SpawnOpening zero _inFlight again.
            if (Util.IsAuthority() && Enemies.ActiveCount == 0)
            {
                // nothing came out of the opening, so try it once more
                Plugin.Warn("Wave " + n + " spawned nothing; trying again.");
                _next = 0;
                yield return SpawnOpening(spec);
            }
            RefreshHud();

            yield return Coop.Engage(this);
            // Trickle runs alongside the battle coroutine rather than before it.
            if (Util.IsAuthority()) StartCoroutine(Trickle(spec));
            yield return Coop.WavesBattle(this, spec);
        }

        UnityEngine.Vector2 SpotFor()
        {
            // Spots older than 3 seconds no longer block a spawn point.
            _recentSpots.RemoveAll(k => UnityEngine.Time.time - k.Key > 3f);
            // Positions of living active enemies, plus recent picks, are passed to FindSpawn as
            // places to avoid.
            var occupied = Enemies.All
                .Where(e => e.Active && e.Player != null && Util.Alive(e.Player))
                .Select(e => (UnityEngine.Vector2)e.Player.transform.position).ToList();
            occupied.AddRange(_recentSpots.Select(k => k.Value));

            var chosen = Enemies.FindSpawn(occupied);
            _recentSpots.Add(new System.Collections.Generic.KeyValuePair<float, UnityEngine.Vector2>(UnityEngine.Time.time, chosen));
            return chosen;
        }

        int ColorFor(Core.EnemySpec e) => Enemies.ColorFor(e.Elite ? 18 : Core.Builds.Color(e.Build));

        System.Collections.IEnumerator SpawnOne(Core.EnemySpec e)
        {
            // Counted before the spawn yields, so the cap in Trickle and Pending include it; the
            // decrement is clamped because a new wave may have already reset the count to 0.
            _inFlight++;
            _lastSpawn = UnityEngine.Time.time;
            // Each enemy's loadout is drawn with its own fresh random seed.
            var cards = Core.WaveRules.LoadoutFor(e.Cards, _seed.Next());
            yield return Enemies.Spawn(e.Brain, (float)e.Health, (float)e.Damage, cards,
                SpotFor(), ColorFor(e), false, e.Elite, false, e.Build, null);
            _inFlight = System.Math.Max(0, _inFlight - 1);
        }

        // the authority spawns a small opening batch;
        // the rest trickle in from the authority
        System.Collections.IEnumerator SpawnOpening(Core.WaveSpec spec)
        {
            _spec = spec;
            _total = spec.Enemies.Count;
            // only on a fresh wave
            if (_next == 0) _inFlight = 0;

            // Other clients spawn nothing; they only record the spec and total so the HUD counts
            // are filled in, then wait.
            if (!Util.IsAuthority())
            {
                yield return Wait(0.9f);
                yield break;
            }

            // At most two, never more than MaxAlive or the list size; for example, 5 enemies with
            // MaxAlive 1 gives 1.
            int opening = System.Math.Min(spec.Enemies.Count, System.Math.Min(2, spec.MaxAlive));
            int before = Enemies.ActiveCount;

            for (int i = 0; i < opening && _next < spec.Enemies.Count; i++)
            {
                StartCoroutine(SpawnOne(spec.Enemies[_next++]));
                yield return Wait(0.3f);
            }

            // wait until the opening enemies have entered the pool, or time out
            float until = UnityEngine.Time.realtimeSinceStartup + 4f;
            // Real time is used, so the 4-second limit holds even while time is slowed.
            while (UnityEngine.Time.realtimeSinceStartup < until && Enemies.ActiveCount < before + opening)
                yield return null;
        }

        System.Collections.IEnumerator Trickle(Core.WaveSpec spec)
        {
            while (Battling && !Transitioning && ReferenceEquals(_spec, spec) && _next < spec.Enemies.Count)
            {
                // In-flight spawns count as alive, so with MaxAlive 3, two alive and one in
                // flight, nothing more spawns.
                int alive = Enemies.AliveCount + _inFlight;
                bool capSpace = alive < spec.MaxAlive;
                bool timeUp = UnityEngine.Time.time - _lastSpawn >= spec.Interval;
                bool starved = alive == 0;

                // An empty field skips the interval wait, but the cap still applies.
                if (capSpace && (timeUp || starved))
                {
                    var e = spec.Enemies[_next++];
                    if (e.Elite)
                    {
                        ModeHud.Banner("ELITE INCOMING", new UnityEngine.Color(1f, 0.55f, 0.2f), 1.6f);
                        Sfx.Play(Sfx.WaveHorn, 0.45f);
                    }
                    StartCoroutine(SpawnOne(e));
                    RefreshHud();
                }
                yield return null;
            }
        }

        internal System.Collections.IEnumerator Battle(Core.WaveSpec spec)
        {
            float began = UnityEngine.Time.time;
            ResetStalemate();
            while (Battling)
            {
                RefreshHud();

                // Loss is checked first, so if both conditions hold in the same frame the wave is
                // lost.
                if (HumansDead()) { yield return Lost(); break; }

                // Non-authority clients do not track the queue, so for them clearing rests on the
                // alive count alone.
                bool queueEmpty = !Util.IsAuthority() || Pending == 0;
                bool nobodyAlive = Enemies.AliveCount == 0;
                // Until some enemy is active, the wave cannot clear within its first 3 seconds.
                bool idleLongEnough = Enemies.ActiveCount > 0 || UnityEngine.Time.time - began > 3f;
                if (queueEmpty && nobodyAlive && idleLongEnough) { yield return Cleared(); break; }

                if (Enemies.AliveCount > 0) StalemateStep(spec.Overtime);
                else ResetStalemate();

                yield return null;
            }
        }

        protected internal override void RefreshHud()
        {
            if (Transitioning) return;
            if (!Battling && Wave == 0) return;
            var enemies = Enemies.All.ToList();
            // Counts every entry whose player is not dead, whether or not it is active.
            int living = enemies.Count(x => x.Player != null && !x.Player.data.dead);
            ModeHud.ShowWave(Wave, PipColors(enemies),
                living, Pending, Remaining, InOvertime, UnityEngine.Mathf.Max(_startBest, 0));
        }

        internal System.Collections.IEnumerator Cleared()
        {
            // The guard keeps a second call from clearing or losing the same wave twice.
            if (Transitioning) yield break;
            Transitioning = true;
            try { TimeHandler.instance.DoSlowDown(); } catch { }

            Sfx.Play(Sfx.WaveClear, 0.6f);
            Announce("WAVE " + Wave + " CLEARED", new UnityEngine.Color(0.55f, 1f, 0.55f));

            // A record needs at least one kill in this wave; the banner appears only on the wave
            // that first passes an earlier nonzero best.
            bool record = Kills > _killsAtStart && Wave > Records.BestWave;
            if (record) Records.BestWave = Wave;
            if (record && _startBest > 0 && Wave == _startBest + 1)
                ModeHud.Banner("NEW BEST", new UnityEngine.Color(1f, 0.85f, 0.3f), 2.5f);

            yield return EndPoint(false);
            ModeHud.Hide();
            yield return Wait(1.4f);
            Enemies.ClearAll();

            yield return NextMapWithPick(true);

            // The next wave is started from inside this coroutine, so the waves form one chain.
            yield return RunWave(Wave + 1);
        }

        internal System.Collections.IEnumerator Lost()
        {
            if (Transitioning) yield break;

            Transitioning = true;
            try { TimeHandler.instance.DoSlowDown(); } catch { }

            // Dying on wave 5 counts as 4 waves survived.
            int survived = Wave - 1;
            // The banner compares against the best at the start of the run, while the stored best
            // is raised separately.
            bool record = survived > _startBest;
            if (survived > Records.BestWave) Records.BestWave = survived;

            StartCoroutine(GameOverSound(false));
            Announce("GAME OVER", new UnityEngine.Color(1f, 0.35f, 0.3f));
            yield return EndPoint(true);
            ModeHud.Hide();

            ModeHud.Banner(record && survived > 0 ? "NEW BEST: " + survived + (survived == 1 ? " WAVE" : " WAVES")
                : "SURVIVED " + survived + (survived == 1 ? " WAVE" : " WAVES") + "  KILLS " + Kills,
                record && survived > 0 ? new UnityEngine.Color(1f, 0.85f, 0.3f) : UnityEngine.Color.white, 3.5f);

            yield return Wait(2.5f);
            Enemies.ClearAll();

            // Accepting restarts through Restart(false); declining goes to ToMenu.
            Coop.AskRetry(this, "PLAY AGAIN?", () => StartCoroutine(Restart(false)), ToMenu);
        }
    }
}
