/*
 * Runs a slot-machine card mechanic. Each tick, local players who hold the card are checked for
 * all four directions held at once, and a fresh press sends a pull request over the network. Only
 * the host acts on that request: it picks one other held card as the stake, rolls an outcome and
 * chooses a prize, then broadcasts a spin message with those results. Each receiver stores the
 * result in the per-player State, and on the host a coroutine applies the card change once the
 * spin time has passed. Spin builds the reel display and reveal for three seconds after a spin
 * starts, and PixelFont and PixelText turn strings into pooled 5x7 pixel sprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using JaldaVia.Presentation;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace LetItRide
{
	/// <summary>
	/// Let It Ride.
	///
	/// Holding all four directions pulls the lever. The host picks a random
	/// held card as the stake and rolls the outcome. A win grants a new card
	/// from the pool, a loss takes the stake, and anything else does nothing.
	/// Every client draws the reels and shows the result.
	/// </summary>
	public static class Machine
	{
		/// <summary>
		/// Card name, matched case-insensitively by Copies, Stakes and Prizes to tell the machine
		/// card apart from stakes and prizes.
		/// </summary>
		internal const string Name = "Let It Ride";

		/// <summary>
		/// Outcome codes sent in RPC_Spin and kept in State.Outcome; Stopped and the reveal in Spin
		/// branch on them.
		/// </summary>
		internal const int Win = 1;
		internal const int Nothing = 0;
		internal const int Loss = -1;

		/// <summary>
		/// SpinTime is how long the reels run before the host settles and the result is revealed;
		/// SpinTime plus ShowTime equals the 3-second display window tested in Lever, RPC_Pull and
		/// Spin.
		/// </summary>
		internal const float SpinTime = 1.8f;
		internal const float ShowTime = 1.2f;
		/// <summary>
		/// Base wait after a spin, divided by the number of copies held in CooldownFor.
		/// </summary>
		internal const float Cooldown = 12f;

		/// <summary>
		/// Per-player state keyed by playerID. An entry is created when a player first holds the
		/// card or a spin message arrives for them, and is never removed here.
		/// </summary>
		internal static readonly Dictionary<int, State> States = new Dictionary<int, State>();

		/// <summary>
		/// Mutable per-player record shared by the input, network and drawing paths. The -99
		/// defaults put SpinFrom, NextPull and AskedAt far in the past, so a first press passes
		/// every timing gate. Shown starts true so nothing is revealed before a spin.
		/// </summary>
		internal sealed class State
		{
			/// <summary>
			/// Earliest time the next reel click may play during a spin.
			/// </summary>
			internal float NextTick;
			internal int Outcome;
			/// <summary>
			/// Lever state from the previous tick, used to turn a held combination into a single
			/// press.
			/// </summary>
			internal bool WasHeld;
			internal float SpinFrom = -99f;
			internal float NextPull = -99f;
			internal float AskedAt = -99f;
			internal string Stake = "";
			internal string Prize = "";
			internal bool Shown = true;
		}

		/// <summary>
		/// Used for the host-side rolls and for confetti.
		/// </summary>
		private static System.Random _rng = Visuals.NewRandom();
		/// <summary>
		/// PlayerActions fields cached by action name; a failed lookup is stored as null and not
		/// retried.
		/// </summary>
		private static readonly Dictionary<string, FieldInfo> Actions = new Dictionary<string, FieldInfo>();
		private static float _lastComplaint = -99f;

		/// <summary>
		/// Logs at most once every five seconds of unscaled time, so an error repeated every tick
		/// does not flood the log. InnerException is preferred because reflection calls wrap the
		/// underlying error.
		/// </summary>
		internal static void Complain(Exception ex)
		{
			if (Time.unscaledTime - _lastComplaint <= 5f) return;
			_lastComplaint = Time.unscaledTime;
			Plugin.Warn((ex.InnerException ?? ex).GetType().Name + ": " + (ex.InnerException ?? ex).Message);
		}

		internal static State Of(int playerId)
		{
			if (!States.TryGetValue(playerId, out var s))
			{
				s = new State();
				States[playerId] = s;
			}
			return s;
		}

		/// <summary>
		/// Maps any integer by its non-negative remainder mod 4: 0 wins, 3 loses, and 1 and 2 do
		/// nothing. Next(4) therefore gives a quarter wins, a quarter losses and half nothing. For
		/// example, -1 becomes 3 and loses.
		/// </summary>
		internal static int OutcomeOf(int roll)
		{
			switch ((roll % 4 + 4) % 4)
			{
				case 3: return Loss;
				case 0: return Win;
				default: return Nothing;
			}
		}

		/// <summary>
		/// More copies shorten the wait: three copies give 12 / 3 = 4 seconds, and zero is treated
		/// as one, giving 12.
		/// </summary>
		internal static float CooldownFor(int copies)
		{
			return Cooldown / Math.Max(1, copies);
		}

		/// <summary>
		/// Counts held cards named like the machine, skipping nulls; a null list gives 0.
		/// </summary>
		internal static int Copies(IList<CardInfo> held)
		{
			var n = 0;
			for (var i = 0; held != null && i < held.Count; i++)
				if (held[i] != null && string.Equals(held[i].cardName, Name, StringComparison.OrdinalIgnoreCase)) n++;
			return n;
		}

		/// <summary>
		/// Returns positions rather than cards so the host can send the stake's index. The machine
		/// card itself is never a stake.
		/// </summary>
		internal static List<int> Stakes(IList<CardInfo> held)
		{
			var list = new List<int>();
			for (var i = 0; held != null && i < held.Count; i++)
				if (held[i] != null && !string.Equals(held[i].cardName, Name, StringComparison.OrdinalIgnoreCase)) list.Add(i);
			return list;
		}

		/// <summary>
		/// Skips nulls, unnamed cards, the machine card and any later card whose name was already
		/// seen. It also skips cards the player already holds unless they allow multiples, checked
		/// by a linear scan of the hand for each pool card.
		/// </summary>
		internal static List<CardInfo> Prizes(IList<CardInfo> pool, IList<CardInfo> held)
		{
			var list = new List<CardInfo>();
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (var i = 0; pool != null && i < pool.Count; i++)
			{
				var c = pool[i];
				if (c == null || string.IsNullOrEmpty(c.cardName)) continue;
				if (string.Equals(c.cardName, Name, StringComparison.OrdinalIgnoreCase)) continue;
				if (!seen.Add(c.cardName)) continue;

				var have = false;
				for (var k = 0; held != null && k < held.Count; k++)
					if (held[k] != null && string.Equals(held[k].cardName, c.cardName, StringComparison.OrdinalIgnoreCase)) have = true;
				if (have && !c.allowMultiple) continue;

				list.Add(c);
			}
			return list;
		}

		/// <summary>
		/// A win shows symbol 0 on all three reels and a loss symbol 1 on all three. Anything else
		/// shows 2, 3 and 4, so those reels never match.
		/// </summary>
		internal static int Stopped(int outcome, int reel)
		{
			if (outcome == Win) return 0;
			if (outcome == Loss) return 1;
			return 2 + reel;
		}

		private static bool IsMine(Player p)
		{
			if (p == null) return false;
			// Offline, every player counts as local.
			if (PhotonNetwork.OfflineMode) return true;
			return p.data != null && p.data.view != null && p.data.view.IsMine;
		}

		private static bool IsHost()
		{
			return PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
		}

		private static bool Alive(Player p)
		{
			return p != null && p.data != null && !p.data.dead && p.data.healthHandler != null;
		}

		private static Player ById(int id)
		{
			if (PlayerManager.instance == null || PlayerManager.instance.players == null) return null;
			foreach (var p in PlayerManager.instance.players)
				if (p != null && p.playerID == id) return p;
			return null;
		}

		/// <summary>
		/// Returns null when the player's actions, the field or IsPressed can't be read, and
		/// AllFour treats that as not held. IsPressed is looked up on the first value's type and
		/// reused for every action.
		/// </summary>
		private static bool? Pressed(Player p, string action)
		{
			try
			{
				if (p.data == null || p.data.playerActions == null) return null;

				if (!Actions.TryGetValue(action, out var field))
				{
					field = AccessTools.Field(typeof(PlayerActions), action);
					Actions[action] = field;
				}
				if (field == null) return null;

				var value = field.GetValue(p.data.playerActions);
				if (value == null) return null;

				if (_isPressed == null) _isPressed = AccessTools.Property(value.GetType(), "IsPressed");
				if (_isPressed == null) return null;

				return (bool)_isPressed.GetValue(value, null);
			}
			catch
			{
				return null;
			}
		}

		private static PropertyInfo _isPressed;

		private static Func<KeyCode, bool> _getKey;

		private static bool _keysResolved;


		/// <summary>
		/// Looks up UnityEngine.Input.GetKey once through reflection, stopping at the first loaded
		/// assembly that defines the type. If the method is not found, every key reads as not
		/// pressed.
		/// </summary>
		private static bool Key(KeyCode key)
		{
			if (!_keysResolved)
			{
				_keysResolved = true;
				try
				{
					foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
					{
						Type t = null;
						try { t = asm.GetType("UnityEngine.Input", false); } catch { }
						if (t == null) continue;

						var m = t.GetMethod("GetKey", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(KeyCode) }, null);
						if (m != null) _getKey = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), m);
						break;
					}
				}
				catch { }
			}
			return _getKey != null && _getKey(key);
		}

		/// <summary>
		/// A rope counts when every one of its ways to be pulled is held. The
		/// built-in controls decide that; the local keys are only added for the
		/// first local player at this machine.
		/// </summary>
		internal static bool AllFour(bool? up, bool? left, bool? down, bool? right, bool w, bool a, bool s, bool d)
		{
			// Null counts as not held, so a key can stand in for a direction. For example, up
			// true, left null with A held, and down and right true gives true.
			return (up == true || w) && (left == true || a) && (down == true || s) && (right == true || d);
		}

		private static bool LeverHeld(Player p, bool firstLocal)
		{
			var up = Pressed(p, "Up");
			var left = Pressed(p, "Left");
			var down = Pressed(p, "Down");
			var right = Pressed(p, "Right");

			return AllFour(up, left, down, right,
				firstLocal && Key(KeyCode.W), firstLocal && Key(KeyCode.A), firstLocal && Key(KeyCode.S), firstLocal && Key(KeyCode.D));
		}

		/// <summary>
		/// Players without a State are skipped until they hold the card. A player who has one keeps
		/// getting Spin, so an animation already running continues after the card is gone. Keyboard
		/// keys go only to the first local player that reaches Lever. Exceptions are caught per
		/// player so one failure does not stop the loop for the others.
		/// </summary>
		internal static void Tick()
		{
			if (!Visuals.CanReceiveSpin()) return;
			if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;

			var players = PlayerManager.instance.players;
			var firstLocal = true;

			for (var i = 0; i < players.Count; i++)
			{
				var p = players[i];
				if (p == null || p.data == null || p.data.currentCards == null) continue;

				try
				{
					// Players with IDs of 100 or more never pull.
					var holding = p.playerID < 100 && Copies(p.data.currentCards) > 0;

					States.TryGetValue(p.playerID, out var state);
					if (state == null)
					{
						if (!holding) continue;
						state = Of(p.playerID);
					}

					if (holding && IsMine(p) && Alive(p))
					{
						Lever(p, state, firstLocal);
						firstLocal = false;
					}

					Spin(p, state);
				}
				catch (Exception e)
				{
					Complain(e);
				}

			}
		}

		/// <summary>
		/// pressed is true only on the tick the combination goes from not held to held, so holding
		/// it down does not repeat. The gates then require the cooldown to be over, one second
		/// since the last request while the host reply is pending, and no spin shown within the
		/// last 3 seconds.
		/// </summary>
		private static void Lever(Player p, State s, bool firstLocal)
		{
			var held = LeverHeld(p, firstLocal);
			var pressed = held && !s.WasHeld;
			s.WasHeld = held;

			if (!pressed) return;
			if (Time.time < s.NextPull) return;
			if (Time.time - s.AskedAt < 1f) return;
			if (Time.time - s.SpinFrom < 3f) return;

			s.AskedAt = Time.time;
			// Every receiver gets the request, but only the host's RPC_Pull acts on it.
			NetworkingManager.RPC(typeof(Machine), nameof(RPC_Pull), p.playerID);
		}

		private static MethodInfo _remove;   // ModdingUtils Cards.RemoveCardFromPlayer(player, index, explicitApply)
		private static MethodInfo _allowed;  // ModdingUtils Cards.PlayerIsAllowedCard(player, card)
		private static FieldInfo _pool;      // CardChoice.cards, the pool the picker draws from

		private static bool _resolved;

		/// <summary>
		/// _resolved is set before the lookups, so a throw is not retried. RemoveCardFromPlayer is
		/// matched on its first two parameter types only, so overloads with extra trailing
		/// parameters qualify; Settle fills those in.
		/// </summary>
		private static void Resolve()
		{
			if (_resolved) return;
			_resolved = true;
			try
			{
				foreach (var m in typeof(ModdingUtils.Utils.Cards).GetMethods(BindingFlags.Public | BindingFlags.Instance))
				{
					var ps = m.GetParameters();
					if (m.Name == "RemoveCardFromPlayer" && ps.Length >= 2 && ps[0].ParameterType == typeof(Player) && ps[1].ParameterType == typeof(int))
						_remove = m;
					if (m.Name == "PlayerIsAllowedCard" && ps.Length == 2 && ps[0].ParameterType == typeof(Player) && ps[1].ParameterType == typeof(CardInfo))
						_allowed = m;
				}
				_pool = AccessTools.Field(typeof(CardChoice), "cards");
				if (_remove == null) Plugin.Warn("This version of ModdingUtils has no RemoveCardFromPlayer(player, index); a losing spin will not take the card.");
			}
			catch (Exception e)
			{
				Plugin.Warn(e.Message);
			}
		}

		/// <summary>
		/// Uses the picker's own array when it is non-empty. It falls back to Cards.all if the
		/// field is missing, empty or not an array, or if reading it throws.
		/// </summary>
		private static IList<CardInfo> Pool()
		{
			Resolve();
			try
			{
				if (_pool != null && CardChoice.instance != null)
				{
					if (_pool.GetValue(CardChoice.instance) is CardInfo[] cards && cards.Length > 0) return cards;
				}
			}
			catch { }
			return ModdingUtils.Utils.Cards.all;
		}

		/// <summary>
		/// Returns true when the check is unavailable or throws, so a missing check does not block
		/// every prize.
		/// </summary>
		private static bool Allowed(Player p, CardInfo card)
		{
			try
			{
				if (_allowed != null && ModdingUtils.Utils.Cards.instance != null)
					return (bool)_allowed.Invoke(ModdingUtils.Utils.Cards.instance, new object[] { p, card });
			}
			catch { }
			return true;
		}

		/// <summary>
		/// Uses an exact, case-sensitive match, unlike the name tests elsewhere.
		/// </summary>
		private static CardInfo Find(IList<CardInfo> cards, string name)
		{
			for (var i = 0; cards != null && i < cards.Count; i++)
				if (cards[i] != null && string.Equals(cards[i].cardName, name, StringComparison.Ordinal)) return cards[i];
			return null;
		}

		/// <summary>
		/// Rechecks on the host, because a request can come from any client: the player must be
		/// alive, hold the card and have no spin in the last 3 seconds. With nothing to stake, it
		/// sends index -1 and empty names. A win with no allowed prize is downgraded to Nothing, so
		/// the stake is shown but kept.
		/// </summary>
		[UnboundRPC]
		public static void RPC_Pull(int pid)
		{
			if (!Visuals.CanPull(pid)) return;
			if (!IsHost()) return;

			var p = ById(pid);
			if (p == null || p.data == null || p.data.currentCards == null) return;
			if (!Alive(p)) return;
			if (Copies(p.data.currentCards) == 0) return;

			var state = Of(pid);
			if (Time.time - state.SpinFrom < 3f) return;

			var stakes = Stakes(p.data.currentCards);
			if (stakes.Count == 0)
			{
				NetworkingManager.RPC(typeof(Machine), nameof(RPC_Spin), pid, Nothing, -1, "", "");
				return;
			}

			var stakeIndex = stakes[_rng.Next(stakes.Count)];
			var outcome = OutcomeOf(_rng.Next(4));

			var prize = "";
			if (outcome == Win)
			{
				var prizes = Prizes(Pool(), p.data.currentCards);
				for (var i = prizes.Count - 1; i >= 0; i--)
					if (!Allowed(p, prizes[i])) prizes.RemoveAt(i);

				if (prizes.Count == 0) outcome = Nothing;
				else prize = prizes[_rng.Next(prizes.Count)].cardName;
			}

			// The stake goes out as both index and name so Settle can find it again if the hand
			// changes.
			NetworkingManager.RPC(typeof(Machine), nameof(RPC_Spin), pid, outcome, stakeIndex, p.data.currentCards[stakeIndex].cardName, prize);
		}

		/// <summary>
		/// Stores the result and sets the cooldown even when the player is not found locally. Index
		/// -1 only shows a label and starts no display window. Only the host starts Settle, so card
		/// changes happen once.
		/// </summary>
		[UnboundRPC]
		public static void RPC_Spin(int pid, int outcome, int stakeIndex, string stake, string prize)
		{
			if (!Visuals.CanReceiveSpin()) return;

			var state = Of(pid);
			var p = ById(pid);

			state.Outcome = outcome;
			state.Stake = stake ?? "";
			state.Prize = prize ?? "";
			// With two copies, the next pull opens 1.8 + 6 = 7.8 seconds after this message.
			state.NextPull = Time.time + SpinTime + CooldownFor(p != null && p.data != null ? Copies(p.data.currentCards) : 1);

			if (p == null) return;

			if (stakeIndex < 0)
			{
				FloatingLabel.Show(p, "NOTHING TO BET", new Color(1f, 1f, 1f, 1f));
				return;
			}

			state.SpinFrom = Time.time;
			state.Shown = false;

			FloatingLabel.Show(p, "BET " + state.Stake, new Color(1f, 0.85f, 0.3f, 1f));
			Draw.Play(Draw.Pull, 0.5f);

			if (IsHost() && Plugin.Instance != null)
				Plugin.Instance.StartCoroutine(Settle(p, outcome, stakeIndex, state.Stake, state.Prize));
		}

		/// <summary>
		/// Waits SpinTime of scaled time, ignoring negative deltas, so the change lands as the
		/// reels stop. On a win, the prize is looked up by name in the pool, then in all cards. On
		/// a loss, the sent index is used if it still holds the stake name; otherwise the first
		/// card with that name is used. Nothing is removed if the stake is gone or no remove method
		/// was found.
		/// </summary>
		private static IEnumerator Settle(Player p, int outcome, int stakeIndex, string stake, string prize)
		{
			var elapsed = 0f;
			while (elapsed < SpinTime)
			{
				elapsed += Time.deltaTime > 0f ? Time.deltaTime : 0f;
				yield return null;
			}

			if (p == null || p.data == null || p.data.currentCards == null) yield break;

			try
			{
				Resolve();
				var cards = ModdingUtils.Utils.Cards.instance;

				if (outcome == Win)
				{
					var info = Find(Pool(), prize) ?? Find(ModdingUtils.Utils.Cards.all, prize);
					if (info != null)
					{
						cards.AddCardToPlayer(p, info, false, string.Empty, 0f, 0f, true);
						Plugin.Log("Player " + p.playerID + " staked " + stake + " and won " + prize + ".");
					}
				}
				else if (outcome == Loss)
				{
					var index = stakeIndex < p.data.currentCards.Count && p.data.currentCards[stakeIndex] != null && p.data.currentCards[stakeIndex].cardName == stake
						? stakeIndex : -1;

					for (var i = 0; index < 0 && i < p.data.currentCards.Count; i++)
						if (p.data.currentCards[i] != null && p.data.currentCards[i].cardName == stake) index = i;

					if (index >= 0 && _remove != null)
					{
						var ps = _remove.GetParameters();
						var args = new object[ps.Length];
						args[0] = p;
						args[1] = index;
						// Trailing parameters take their default value, true if they are bool,
						// otherwise null. Invoke's return value is passed to
						// StartReturnedCoroutine.
						for (var i = 2; i < ps.Length; i++)
							args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : ps[i].ParameterType == typeof(bool) ? (object)true : null;

						Visuals.StartReturnedCoroutine(_remove.Invoke(cards, args));
						Plugin.Log("Player " + p.playerID + " staked " + stake + " and lost it.");
					}
				}
			}
			catch (Exception ex)
			{
				Plugin.Warn("Could not change cards: " + (ex.InnerException ?? ex).Message);
			}
		}

		/// <summary>
		/// Picks a colour by the non-negative index mod 5, so both the running counter from Spin
		/// and Stopped's values 0 to 4 land on one of five colours.
		/// </summary>
		private static Color Symbol(int index)
		{
			switch ((index % 5 + 5) % 5)
			{
				case 0: return new Color(1f, 0.82f, 0.2f, 1f);
				case 1: return new Color(0.95f, 0.25f, 0.3f, 1f);
				case 2: return new Color(0.4f, 0.85f, 1f, 1f);
				case 3: return new Color(0.5f, 1f, 0.55f, 1f);
				default: return new Color(0.8f, 0.5f, 1f, 1f);
			}
		}

		/// <summary>
		/// Runs from SpinFrom until 3 seconds later. Outside that window, or when the player is
		/// dead, it calls Draw.Off with the per-player prefix. The absolute x scale, clamped to 0.6
		/// to 4, raises the machine for larger players.
		/// </summary>
		private static void Spin(Player p, State state)
		{
			var prefix = "slot" + p.playerID + "_";
			var age = Time.time - state.SpinFrom;

			if (age < 0f || age > 3f || !Alive(p))
			{
				Draw.Off(prefix);
				return;
			}

			var scale = Mathf.Clamp(Mathf.Abs(p.transform.localScale.x), 0.6f, 4f);
			var top = (Vector2)p.transform.position + new Vector2(0f, 2.3f * scale);

			LegacyLine(prefix + "box", top + new Vector2(-1.05f, 0f), top + new Vector2(1.05f, 0f), 0.95f, new Color(0.75f, 0.12f, 0.16f, 1f), 11);
			LegacyLine(prefix + "top", top + new Vector2(-1.05f, 0.5f), top + new Vector2(1.05f, 0.5f), 0.14f, new Color(1f, 0.82f, 0.2f, 1f), 12);
			LegacyLine(prefix + "base", top + new Vector2(-1.15f, -0.5f), top + new Vector2(1.15f, -0.5f), 0.14f, new Color(1f, 0.82f, 0.2f, 1f), 12);

			// The arm goes down over the first 0.25 seconds and back up over the next 0.3. At age
			// 0.4, pull = 1 × (1 − 0.5) = 0.5, so the handle sits 0.35 units below rest.
			var pull = Mathf.Clamp01(age / 0.25f) * (1f - Mathf.Clamp01((age - 0.25f) / 0.3f));
			var handle = top + new Vector2(1.4f, 0.45f - 0.7f * pull);
			LegacyLine(prefix + "arm", top + new Vector2(1.05f, -0.1f), handle, 0.08f, new Color(0.8f, 0.82f, 0.86f, 1f), 12);
			LegacyDot(prefix + "knob", handle, 0.26f, new Color(1f, 0.2f, 0.2f, 1f), 13);

			for (var i = 0; i < 3; i++)
			{
				var window = top + new Vector2((i - 1) * 0.65f, 0f);
				LegacyLine(prefix + "win" + i, window + new Vector2(-0.26f, 0f), window + new Vector2(0.26f, 0f), 0.6f, Color.white, 12);

				// Reels stop left to right at 0.99, 1.35 and 1.71 seconds. Until then each cycles
				// at 14 symbols per second, offset by two per reel.
				var settleAt = SpinTime * (0.55f + 0.2f * i);
				var shown = age < settleAt ? (int)(Time.time * 14f) + i * 2 : Stopped(state.Outcome, i);
				LegacyDot(prefix + "sym" + i, window, 0.38f, Symbol(shown), 13);
			}

			// While spinning, reel clicks play at most every 0.09 seconds.
			if (age < SpinTime && Time.time >= state.NextTick)
			{
				state.NextTick = Time.time + 0.09f;
				Draw.Play(Draw.Reel, 0.25f);
			}

			// Shown limits the reveal to once per spin; RPC_Spin resets it.
			if (age >= SpinTime && !state.Shown)
			{
				state.Shown = true;
				if (state.Outcome == Win)
				{
					Draw.Confetti(top, 60, _rng);
					Draw.Confetti(p.transform.position, 30, _rng);
					Draw.Play(Draw.Win, 0.6f);
					FloatingLabel.Show(p, "WIN  +" + state.Prize, new Color(1f, 0.85f, 0.3f, 1f));
				}
				else if (state.Outcome == Loss)
				{
					Draw.Play(Draw.Lose, 0.5f);
					FloatingLabel.Show(p, "LOST  -" + state.Stake, new Color(1f, 0.3f, 0.3f, 1f));
				}
				else
				{
					Draw.Play(Draw.Reel, 0.4f);
					FloatingLabel.Show(p, "NO LUCK", new Color(0.85f, 0.85f, 0.9f, 1f));
				}
			}
		}

		private static void LegacyLine(string key, Vector2 a, Vector2 b, float width, Color colour, int order)
        {
        }
		private static void LegacyDot(string key, Vector2 at, float scale, Color colour, int order)
        {
        }
	}

	/// <summary>
	/// Five by seven bitmaps.
	/// </summary>
	internal static class PixelFont
	{
		/// <summary>
		/// Each string is 35 characters read row-major as seven rows of five, top row first, with
		/// '1' marking a lit pixel.
		/// </summary>
		private static readonly Dictionary<char, string> Rows = new Dictionary<char, string>
		{
			{ 'A', "01110100011000111111100011000110001" },
			{ 'B', "11110100011000111110100011000111110" },
			{ 'C', "01110100011000010000100001000101110" },
			{ 'D', "11110100011000110001100011000111110" },
			{ 'E', "11111100001000011110100001000011111" },
			{ 'F', "11111100001000011110100001000010000" },
			{ 'G', "01110100011000010111100011000101111" },
			{ 'H', "10001100011000111111100011000110001" },
			{ 'I', "01110001000010000100001000010001110" },
			{ 'J', "00111000100001000010000101001001100" },
			{ 'K', "10001100101010011000101001001010001" },
			{ 'L', "10000100001000010000100001000011111" },
			{ 'M', "10001110111010110101100011000110001" },
			{ 'N', "10001100011100110101100111000110001" },
			{ 'O', "01110100011000110001100011000101110" },
			{ 'P', "11110100011000111110100001000010000" },
			{ 'Q', "01110100011000110001101011001001101" },
			{ 'R', "11110100011000111110101001001010001" },
			{ 'S', "01111100001000001110000010000111110" },
			{ 'T', "11111001000010000100001000010000100" },
			{ 'U', "10001100011000110001100011000101110" },
			{ 'V', "10001100011000110001100010101000100" },
			{ 'W', "10001100011000110101101011010101010" },
			{ 'X', "10001100010101000100010101000110001" },
			{ 'Y', "10001100010101000100001000010000100" },
			{ 'Z', "11111000010001000100010001000011111" },
			{ '0', "01110100011001110101110011000101110" },
			{ '1', "00100011000010000100001000010001110" },
			{ '2', "01110100010000100010001000100011111" },
			{ '3', "11111000100010000010000011000101110" },
			{ '4', "00010001100101010010111110001000010" },
			{ '5', "11111100001111000001000011000101110" },
			{ '6', "00110010001000011110100011000101110" },
			{ '7', "11111000010001000100010000100001000" },
			{ '8', "01110100011000101110100011000101110" },
			{ '9', "01110100011000101111000010001001100" },
			{ '/', "00001000100001000100010000100010000" },
			{ '!', "00100001000010000100001000000000100" },
			{ '-', "00000000000000011111000000000000000" },
			{ '.', "00000000000000000000000000110001100" },
			{ ':', "00000011000110000000011000110000000" },
			{ '\'', "00100001000100000000000000000000000" },
			{ '+', "00000001000010011111001000010000000" }
		};

		/// <summary>
		/// Filled lazily, one sprite per upper-case character.
		/// </summary>
		private static readonly Dictionary<char, Sprite> Cache = new Dictionary<char, Sprite>();

		/// <summary>
		/// Lower case is mapped to upper. A cached sprite that Unity has destroyed compares equal
		/// to null and is rebuilt. Unknown characters return null and are not cached. Row 0 is
		/// written to y = 6 because texture y runs upward. The top-left pivot at one pixel per unit
		/// makes a glyph 5 by 7 units before scaling.
		/// </summary>
		internal static Sprite Glyph(char c)
		{
			c = char.ToUpperInvariant(c);
			if (Cache.TryGetValue(c, out var cached) && cached != null) return cached;
			if (!Rows.TryGetValue(c, out var pattern)) return null;

			var tex = new Texture2D(5, 7, TextureFormat.RGBA32, false);
			tex.filterMode = FilterMode.Point;
			for (var row = 0; row < 7; row++)
				for (var col = 0; col < 5; col++)
					tex.SetPixel(col, 6 - row, pattern[row * 5 + col] == '1' ? Color.white : Color.clear);
			tex.Apply();
			// Keeps the texture across scene loads, since the static cache outlives scenes.
			UnityEngine.Object.DontDestroyOnLoad(tex);

			var sprite = Sprite.Create(tex, new Rect(0f, 0f, 5f, 7f), new Vector2(0f, 1f), 1f);
			Cache[c] = sprite;
			return sprite;
		}

		internal static bool Has(char c)
		{
			return Rows.ContainsKey(char.ToUpperInvariant(c));
		}
	}

	/// <summary>
	/// A handful of pooled pixel sprites. Glyph slots stay mounted and just swap
	/// their sprite.
	/// </summary>
	internal sealed class PixelText
	{
		private readonly Transform _root;
		private readonly int _order;
		/// <summary>
		/// Parallel lists: _bg[i] is the shadow behind _fg[i].
		/// </summary>
		private readonly List<SpriteRenderer> _fg = new List<SpriteRenderer>();
		private readonly List<SpriteRenderer> _bg = new List<SpriteRenderer>();
		private string _text = string.Empty;

		internal PixelText(Transform parent, int order)
		{
			_root = new GameObject("LIR_Text").transform;
			_root.SetParent(parent, false);
			_order = order;
		}

		/// <summary>
		/// Each glyph is five pixels plus a one-pixel gap, without a trailing gap: "AB" at px 0.1
		/// gives (2 × 6 − 1) × 0.1 = 1.1.
		/// </summary>
		internal float Width(float px)
		{
			return _text.Length == 0 ? 0f : (_text.Length * 6 - 1) * px;
		}

		/// <summary>
		/// Rebuilds only when the upper-cased text changes. Slots without a glyph, such as spaces,
		/// unknown characters or spare pooled slots, are disabled but still take up width. The
		/// shadow sits 0.6 px down and right, and an alpha of 0.01 or less hides everything.
		/// </summary>
		internal void Set(string text, Color color, Vector2 centerTop, float px, float alpha)
		{
			text = (text ?? string.Empty).ToUpperInvariant();
			if (text != _text) Rebuild(text);

			var left = centerTop.x - Width(px) / 2f;

			for (var i = 0; i < _fg.Count; i++)
			{
				var fg = _fg[i];
				var bg = _bg[i];
				if (fg.sprite == null)
				{
					fg.enabled = false;
					bg.enabled = false;
					continue;
				}

				fg.enabled = alpha > 0.01f;
				bg.enabled = fg.enabled;

				var pos = new Vector3(left + i * 6 * px, centerTop.y, 0f);
				fg.transform.position = pos;
				bg.transform.position = pos + new Vector3(px * 0.6f, -px * 0.6f, 0f);
				fg.transform.localScale = new Vector3(px, px, 1f);
				bg.transform.localScale = new Vector3(px, px, 1f);
				fg.color = new Color(color.r, color.g, color.b, color.a * alpha);
				bg.color = new Color(0f, 0f, 0f, 0.55f * alpha);
			}
		}

		internal void Hide()
		{
			foreach (var fg in _fg) fg.enabled = false;
			foreach (var bg in _bg) bg.enabled = false;
		}

		/// <summary>
		/// The pool grows but never shrinks, and each shadow is created one sort order below its
		/// glyph. Slots past the end of the text get a null sprite, which Set then disables.
		/// </summary>
		private void Rebuild(string text)
		{
			_text = text;
			while (_fg.Count < text.Length)
			{
				var bg = Draw.MakeSprite("LIR_Glyph", null, Color.black, _order);
				bg.transform.SetParent(_root, false);
				var fg = Draw.MakeSprite("LIR_Glyph", null, Color.white, _order + 1);
				fg.transform.SetParent(_root, false);
				_bg.Add(bg);
				_fg.Add(fg);
			}

			for (var i = 0; i < _fg.Count; i++)
			{
				var sprite = i < text.Length ? PixelFont.Glyph(text[i]) : null;
				_fg[i].sprite = sprite;
				_bg[i].sprite = sprite;
			}
		}
	}
}
