using UnityEngine;
using JaldaVia.Runtime;

namespace JaldaVia.Modes
{
    // A body the mode runs. Bosses and elites carry a pulsing aura in their personal colour
    // so they are readable at a glance, and a boss visibly enrages near death.
    public sealed class Enemy : MonoBehaviour
    {
        internal Player Player;
        internal bool Boss, Elite, Minion, Active, Enraged, Scaled;
        /// <summary>
        /// Starts far in the past so time measured from spawn is large until Activate runs.
        /// </summary>
        internal float SpawnedAt = -99f;
        internal Color Tint = Color.white;
        internal JaldaVia.Core.Build Build;

        SpriteRenderer _aura, _core;
        float _pulse;

        internal void Init(Player p, bool boss, bool elite, bool minion, Color tint)
        {
            Player = p; Boss = boss; Elite = elite; Minion = minion; Tint = tint;
        }

        internal void Activate()
        {
            Active = true;
            SpawnedAt = Time.time;
            // Only bosses and elites get an aura. Update stops early for every other body because
            // _aura stays null.
            if (Boss || Elite)
            {
                _aura = Fx.MakeSprite("CGC_EnemyAura", Fx.Glow, new Color(Tint.r, Tint.g, Tint.b, 0f), 2);
                _aura.transform.SetParent(transform, false);
                _core = Fx.MakeSprite("CGC_EnemyRing", Fx.Ring, new Color(Tint.r, Tint.g, Tint.b, 0f), 3);
                _core.transform.SetParent(transform, false);
            }
        }

        // Near death a boss goes feral: faster guns, a little more speed, a red shift.
        internal void Enrage()
        {
            // Enrage applies at most once per body.
            if (Enraged || Player == null) return;
            Enraged = true;
            // An exception while changing stats skips the rest of the stat change, but the sound,
            // burst and tint still happen. Nothing here reverts the stat changes.
            try
            {
                Gun g = Util.GunOf(Player);
                // Example: an attackSpeed of 1.0 becomes about 0.74.
                if (g != null) g.attackSpeed /= 1.35f;
                if (Player.data.stats != null) Player.data.stats.movementSpeed *= 1.2f;
            }
            catch { }
            Sfx.Play(Sfx.Enrage, 0.7f);
            Fx.Burst(transform.position, 3.5f, new Color(1f, 0.25f, 0.2f, 0.9f));
            // The tint moves 60% of the way toward red. The aura and ring pick it up on the next
            // Update.
            Tint = Color.Lerp(Tint, new Color(1f, 0.2f, 0.15f, 1f), 0.6f);
        }

        void Update()
        {
            if (!Active || Player == null || Player.data == null) return;

            // The authority watches the boss's health and tells every client to enrage it once.
            if (Boss && !Enraged && !_enrageSent && !Player.data.dead && Util.IsAuthority()
                && Core.BossRules.Enraged(Player.data.health, Player.data.maxHealth))
            {
                _enrageSent = true;
                UnboundLib.NetworkingManager.RPC(typeof(Enemies), "RPCA_Enrage", Player.playerID);
            }

            if (_aura == null) return;
            bool alive = !Player.data.dead;
            // The pulse runs about three times faster once enraged.
            _pulse += Time.deltaTime * (Enraged ? 7f : 2.5f);
            float baseSize = Boss ? 4.2f : 3.0f;
            // Scale swings by up to 8%. A boss aura ranges from 3.864 to 4.536.
            float s = baseSize * (1f + 0.08f * Mathf.Sin(_pulse));
            _aura.transform.localScale = new Vector3(s, s, 1f);
            // Alpha drops to zero while the body is dead, so the aura hides without being
            // destroyed.
            _aura.color = new Color(Tint.r, Tint.g, Tint.b, alive ? (Enraged ? 0.45f : 0.28f) : 0f);

            float cs = baseSize * 0.55f * (1f + 0.05f * Mathf.Sin(_pulse * 1.7f + 1f));
            _core.transform.localScale = new Vector3(cs, cs, 1f);
            _core.color = new Color(Tint.r, Tint.g, Tint.b, alive ? 0.35f : 0f);
        }

        bool _enrageSent;
    }
}
