using System;
using System.Collections;
using System.Collections.Generic;

namespace JaldaVia.Extras
{
    // Lockstep arbitration for one co-op run: a text session token, a barrier,
    // and the two registries for host answers.
    //
    // Kept free of Photon and game types; transport and clock are injected.
    sealed class SyncCore
    {
        /// <summary>
        /// Result codes carried by SendOutcome and OnOutcome.
        /// </summary>
        internal const int Lost = 1, Won = 2, Skipped = 3;
        /// <summary>
        /// Seconds, in the units Now returns.
        /// </summary>
        internal const double SessionTimeout = 25.0;
        internal const double BarrierTimeout = 60.0;

        internal const string MsgSession = "RPC_Session";
        internal const string MsgArrive = "RPC_Arrive";
        internal const string MsgRelease = "RPC_Release";
        internal const string MsgAbort = "RPC_Abort";
        internal const string MsgOutcome = "RPC_Outcome";
        internal const string MsgChoice = "RPC_Choice";

        /// <summary>
        /// An empty token means no session. Every handler below drops messages while it is empty.
        /// </summary>
        string _session = string.Empty;
        int _sequence, _stage, _asks;
        bool _aborted;

        // Injected by the RPC layer. Kept as plain callbacks so the
        // arbitration can also be driven without Photon at all.
        internal Func<double> Now;             // current time, seconds
        internal Func<bool> IsHost;             // whether this client owns the run
        internal Func<int> LocalActor;          // this client's actor number
        internal Func<int[]> Actors;            // who must arrive for a release
        internal Action<string, object[]> Send;             // broadcast one message
        internal Action<string> Failed;

        readonly Dictionary<int, HashSet<int>> _arrivals = new Dictionary<int, HashSet<int>>();
        readonly HashSet<int> _released = new HashSet<int>();
        readonly Dictionary<int, int> _outcomes = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _choices = new Dictionary<int, bool>();

        internal string Session { get { return _session; } }
        internal bool Aborted { get { return _aborted; } }
        internal int Stage { get { return _stage; } }
        internal int Sequence { get { return _sequence; } }

        // Clears all of the above back to an inactive state.
        internal void Reset()
        {
            _session = string.Empty;
            _sequence = 0;
            _stage = 0;
            _asks = 0;
            _aborted = false;
            _arrivals.Clear();
            _released.Clear();
            _outcomes.Clear();
            _choices.Clear();
        }

        // Host side: announce a fresh session token to every client.
        internal void Open()
        {
            // Format "N" gives a non-empty token, which OnSession accepts.
            if (IsHost()) Send(MsgSession, new object[] { Guid.NewGuid().ToString("N") });
        }

        // Next stage number.
        internal int NextStage() { return ++_stage; }

        // Next id for a host-answered query.
        internal int NextAsk() { return ++_asks; }

        // -- Barrier ----------------------------------------------------------

        // Waits for every actor to arrive at the next sync point. The set in
        // _arrivals is what the host checks a release against; _released is
        // what every client then waits on. Ends early if the run is aborted
        // or a timeout passes.
        internal IEnumerator Barrier()
        {
            // No token exists yet, so nothing can be broadcast; this step fails locally instead of
            // aborting.
            double until = Now() + SessionTimeout;
            while (_session.Length == 0)
            {
                if (_aborted) yield break;
                if (Now() > until) { Fail("The co-op run could not be synchronised with the host."); yield break; }
                yield return null;
            }
            if (_aborted) yield break;

            // Counted per client, so every client must call Barrier the same number of times for
            // the sequence numbers to match.
            int seq = ++_sequence;
            Send(MsgArrive, new object[] { _session, seq, LocalActor() });

            // Stops the host from sending the release again on every frame.
            bool released = false;
            until = Now() + BarrierTimeout;
            while (!_released.Contains(seq))
            {
                if (_aborted) yield break;
                if (Now() > until)
                {
                    Abort("A player stopped responding, so the co-op run was ended.");
                    yield break;
                }
                // The host also leaves only through OnRelease. Its own actor counts only once its
                // arrival comes back through OnArrive.
                if (!released && IsHost() && Everyone(seq))
                {
                    released = true;
                    Send(MsgRelease, new object[] { _session, seq });
                }
                yield return null;
            }
            // Dropped once passed, so the sets stay small over a long run.
            _arrivals.Remove(seq);
            _released.Remove(seq);
        }

        // True once every actor in the run has arrived at this sequence.
        bool Everyone(int seq)
        {
            HashSet<int> got;
            if (!_arrivals.TryGetValue(seq, out got)) return false;
            int[] want = Actors();
            // An empty actor list never releases, so the barrier ends in the timeout abort.
            if (want == null || want.Length == 0) return false;
            for (int i = 0; i < want.Length; i++) if (!got.Contains(want[i])) return false;
            return true;
        }

        // -- Host answers -----------------------------------------------------

        // Host broadcasts the encounter result for a stage.
        internal void SendOutcome(int round, int result)
        {
            Send(MsgOutcome, new object[] { _session, round, result });
        }

        internal bool TakeOutcome(int round, out int result)
        {
            // Removed when taken, so each answer is used once and a second take returns false.
            if (_outcomes.TryGetValue(round, out result))
            {
                _outcomes.Remove(round);
                return true;
            }
            return false;
        }

        // Host broadcasts a 0/1 answer.
        internal void SendChoice(int id, bool value)
        {
            Send(MsgChoice, new object[] { _session, id, value });
        }

        internal bool TakeChoice(int id, out bool value)
        {
            if (_choices.TryGetValue(id, out value))
            {
                _choices.Remove(id);
                return true;
            }
            return false;
        }

        // -- Abort / fail / RPC callbacks --------------------------------------

        // Ends the run for everyone: broadcasts the abort if a session is
        // open, then fails locally.
        internal void Abort(string why)
        {
            // Once failed, a repeated Abort neither broadcasts again nor calls Failed.
            if (_aborted) return;
            if (_session.Length != 0)
            {
                // A failed send is swallowed so the local Fail still runs.
                try { Send(MsgAbort, new object[] { _session, why }); } catch { }
            }
            Fail(why);
        }

        // Ends this client's run without going through the network. Also runs
        // the registered Failed callback, if any.
        internal void Fail(string why)
        {
            if (_aborted) return;
            // Set before the callback, so a Failed handler that calls Abort or Fail returns at
            // once.
            _aborted = true;
            if (Failed != null) Failed(why);
        }

        // Ignores a blank token and anything arriving once a session is
        // already open, so a stale broadcast can't reopen a dead run.
        internal void OnSession(string token)
        {
            // Only Reset empties the token, so a new session is accepted only after it.
            if (string.IsNullOrEmpty(token) || _session.Length != 0) return;
            _session = token;
        }

        // Ignores arrivals addressed to any other session token.
        internal void OnArrive(string token, int seq, int actor)
        {
            // Any sequence is accepted, including ones ahead of this client, so an early peer's
            // arrival is kept.
            if (token != _session || _session.Length == 0) return;
            HashSet<int> got;
            if (!_arrivals.TryGetValue(seq, out got))
            {
                got = new HashSet<int>();
                _arrivals[seq] = got;
            }
            got.Add(actor);
        }

        // Marks an arrival sequence as released by the host.
        internal void OnRelease(string token, int seq)
        {
            // A release that comes before the local arrival is kept, and Barrier then passes
            // without waiting.
            if (token == _session && _session.Length != 0) _released.Add(seq);
        }

        // Ends this client's run, if the abort is for its own session.
        internal void OnAbort(string token, string why)
        {
            if (token == _session && _session.Length != 0) Fail(why);
        }

        // Queues a host answer for one stage; only the first broadcast per
        // stage is kept, so a retransmission can't overwrite it.
        internal void OnOutcome(string token, int round, int result)
        {
            if (token == _session && _session.Length != 0 && !_outcomes.ContainsKey(round))
                _outcomes[round] = result;
        }

        // Same first-wins rule as OnOutcome, for 0/1 answers.
        internal void OnChoice(string token, int id, bool value)
        {
            if (token == _session && _session.Length != 0 && !_choices.ContainsKey(id))
                _choices[id] = value;
        }
    }
}
