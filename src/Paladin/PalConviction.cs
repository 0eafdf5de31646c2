using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Paladin
{
    /// <summary>
    /// Conviction: melee hits charge points, the points charge your healing and damage, and they drain
    /// away one at a time once their timer runs out. Spending points can hand back a short window of speed.
    /// </summary>
    internal static class PalConviction
    {
        private static int _points;
        private static float _expires;
        /// <summary>
        /// Starts far in the past so the very first hit is never mistaken for part of an earlier
        /// swing.
        /// </summary>
        private static float _lastGain = -10f;
        private static int _oneHandHits;
        // Zealbringer's percentages are per point spent when the spend happens, so they have to be frozen
        // then or a later spend would retroactively change how much the earlier speed was worth.
        private static float _zealPct, _zealEnds;
        private static float _guardPct, _guardEnds;
        private const float SameSwing = 0.25f; // a 2H swing registers several contacts — it's one swing

        /// <summary>Whether the local paladin has the Conviction talent.</summary>
        internal static bool Has => Pal.Active && Talents.Stat("conviction") > 0f;
        /// <summary>
        /// Never below 1, even if the config says 0 or less.
        /// </summary>
        internal static int Max => UnityEngine.Mathf.Max(1, PalConfig.ConvictionMax?.Value ?? 5);
        private static float Seconds => UnityEngine.Mathf.Max(1f, PalConfig.ConvictionSeconds?.Value ?? 30f);

        /// <summary>Live count. Once the timer runs out a point drops every interval. Read live so every
        /// consumer agrees on what's there right now.</summary>
        internal static int Points
        {
            get
            {
                // Losing the talent empties the pool, so points never survive a respec.
                if (!Has) { _points = 0; return 0; }
                bool fell = false;
                // After expiry one point drops per interval, and the deadline moves forward by
                // that interval rather than resetting from now. Example: with 30 seconds, a
                // deadline passed 65 seconds ago drops three points in one read.
                while (_points > 0 && Time.time >= _expires) { _points--; _expires += Seconds; fell = true; }
                if (fell) Changed();
                return _points;
            }
        }
        internal static float TimeLeft => Points > 0 ? Mathf.Max(0f, _expires - Time.time) : 0f;
        internal static float Duration => Seconds;

        /// <summary>Current damage percent the points charge.</summary>
        internal static float Percent() => Points * Mathf.Max(0f, PalConfig.ConvictionPerPoint?.Value ?? 1f);

        /// <summary>The damage percent including the extra per-point damage from the "crusadedmg" talent.</summary>
        internal static float DamagePercent() => Percent() + Points * Mathf.Max(0f, Talents.Stat("crusadedmg"));

        /// <summary>Damage percent charged at a given percent-per-point rate rather than the shared one.</summary>
        internal static float StrengthPercent(float perPoint) => perPoint > 0f ? Points * perPoint : 0f;

        /// <summary>Wrath: the pool fills to the cap.</summary>
        internal static void Fill()
        {
            if (!Has) return;
            // Refilling an already full pool restarts the timer without signalling a change.
            int was = Points;
            _points = Max;
            _expires = Time.time + Seconds;
            if (_points != was) Changed();
        }

        internal static int Spend(int count)
        {
            int was = Points;
            // A count above what's held spends only what's held; zero or negative spends nothing
            // and triggers no talent.
            int n = Mathf.Clamp(count, 0, was);
            if (n <= 0) return 0;
            _points = was - n;
            // Zealbringer: the window restarts from this spend. The strongest spend in the window wins.
            float zealPct = Talents.Stat("zealspend");
            if (zealPct > 0f)
            {
                float add = n * zealPct;
                // A weaker spend inside a live window keeps the stronger percent but still extends
                // the window.
                if (Time.time >= _zealEnds || add >= _zealPct) _zealPct = add;
                _zealEnds = Time.time + Mathf.Max(0.1f, PalConfig.ZealSeconds?.Value ?? 5f);
            }
            if (Talents.Stat("spendrefund") > 0f && n >= 2)
            {
                // Refund is half the spend, rounded down and capped at Max. Spending 5 returns 2,
                // and the drain timer restarts.
                _points = Mathf.Min(Max, _points + n / 2);
                _expires = Time.time + Seconds;
            }
            float p = Talents.Stat("avengerguard");
            if (p > 0f)
            {
                float add = n * 2f;
                if (Time.time >= _guardEnds || add >= _guardPct) _guardPct = add;
                // Worth 2 percent per point spent, lasting 2 seconds plus 2 per rounded rank. A
                // rank of 1.4 gives 4 seconds.
                _guardEnds = Time.time + 2f + 2f * Mathf.Round(p);
            }
            Changed();
            return n;
        }

        /// <summary>Guarded by Light's active reduction, while its window lasts.</summary>
        internal static float SpendReduction()
        {
            if (!Pal.Active || Time.time >= _guardEnds) return 0f;
            return _guardPct;
        }

        /// <summary>Attack speed multiplier for the local paladin: per-point speed plus Zealbringer's window.</summary>
        internal static float AttackSpeed(Character c)
        {
            if (c == null || c != Player.m_localPlayer || !Pal.Active) return 1f;
            float bonus = Points * Mathf.Max(0f, Talents.Stat("zealspeed"));
            if (Time.time < _zealEnds) bonus += _zealPct;
            // Percent becomes a multiplier. For example, 3 points at 4 each plus a 10 percent
            // window gives 22, so 1.22.
            return 1f + bonus / 100f;
        }

        private static void Changed()
        {
            // Stat "crusadestr" reads off these points — force the live-stats rebuild.
            if (Talents.Stat("crusadestr") > 0f) Progress.Touch();
        }

        /// <summary>Called from the paladin's melee hit. A 2H swing contacts several pieces, so hits within a
        /// quarter of a second of the last gain count once; one-handed hits charge on every second hit.</summary>
        internal static void OnMeleeHit(Player me)
        {
            if (me == null || !Has) return;
            if (Time.time - _lastGain < SameSwing) return;
            if (!TwoHanded(me.GetCurrentWeapon()))
            {
                _oneHandHits++;
                // Odd-numbered one-handed hits only arm the same-swing guard; every even-numbered
                // hit gains a point.
                if (_oneHandHits % 2 == 1) { _lastGain = Time.time; return; }
            }
            _lastGain = Time.time;
            Gain(1);
        }

        internal static void Gain(int count)
        {
            if (count <= 0 || !Has) return;
            int was = Points;
            int charged = count;
            if (Talents.Stat("wrathdouble") > 0f && Pal.Me != null && Pal.Me.GetSEMan().HaveStatusEffect(SE_PAL_Wrath.Hash)) charged *= 2;
            float extra = Talents.Stat("convictionextra");
            // The talent value is a percent chance of one extra point.
            if (extra > 0f && Random.value * 100f < extra) charged++;
            _points = Mathf.Min(Max, was + charged);
            _expires = Time.time + Seconds; // every strike restarts the timer
            if (_points != was) Changed();
        }

        /// <summary>
        /// Whether the weapon swings two-handed; weapons whose prefab name starts with an entry of the
        /// dual-wield config don't count.
        /// </summary>
        private static bool TwoHanded(ItemDrop.ItemData w)
        {
            ItemDrop.ItemData.ItemType? t = w?.m_shared?.m_itemType;
            // A missing weapon gives a null type, which counts as one-handed.
            if (t != ItemDrop.ItemData.ItemType.TwoHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return false;
            string prefab = w.m_dropPrefab != null ? w.m_dropPrefab.name : "";
            foreach (string raw in (WeaponSkills.DualWield?.Value ?? "").Split(','))
            {
                string name = raw.Trim();
                // Blank entries are skipped, since an empty prefix would match every prefab.
                if (name.Length > 0 && prefab.StartsWith(name, System.StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>Reset — the pool must not carry across characters or worlds.</summary>
        internal static void Clear()
        {
            // Notifies only if points were actually lost.
            bool was = _points > 0;
            _points = 0;
            _oneHandHits = 0;
            _zealEnds = 0f;
            _guardEnds = 0f;
            if (was) Changed();
        }
    }
}
