/*
 * Four Paladin status effects that take their amount from itemLevel and, when positive, their
 * duration from skillLevel, then fetch the icon and rebuild the tooltip. Wrath unpacks two numbers
 * from one integer and zeroes stagger; Protection heals its local owner each second; Intervention
 * builds a halo and sends on and off packages, while RemoteShow and RemoteHide manage halos on
 * characters this client doesn't own through one static map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Paladin
{
    // Avenging Wrath: damage and healing bonus, an optional holy share on hits, and no stagger.
    // itemLevel = power * 1000 + holy
    public class SE_PAL_Wrath : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_Wrath";
        /// <summary>
        /// A deterministic hash of SEName, so it is the same on every client and run.
        /// </summary>
        public static readonly int Hash = SEName.GetStableHashCode();

        public float Power;
        public float Holy;

        protected override string SkillId => "Paladin_AvengingWrath";

        /// <summary>
        /// Each part is rounded and clamped to 0 to 999 so holy fits the last three digits: power
        /// 25 and holy 10 give 25010.
        /// </summary>
        public static int Pack(float power, float holy) =>
            Mathf.Clamp(Mathf.RoundToInt(power), 0, 999) * 1000 + Mathf.Clamp(Mathf.RoundToInt(holy), 0, 999);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
            {
                // Integer division and remainder undo Pack: 25010 gives Power 25 and Holy 10; a
                // level of 0 keeps the old values.
                Power = itemLevel / 1000;
                Holy = itemLevel % 1000;
            }
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            m_tooltip = Holy > 0f
                ? $"Damage and healing +{Power:0}%\nHits deal +{Holy:0}% as holy damage\nCan't be staggered"
                : $"Damage and healing +{Power:0}%\nCan't be staggered";
        }

        public override void ModifyStagger(float baseValue, ref float use)
        {
            // Zeroing the stagger amount on every call is how the holder can't be staggered.
            use = 0f;
        }
    }

    // Divine Protection: damage reduction, with a per-second heal from the talent.
    public class SE_PAL_Protection : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_Protection";
        public static readonly int Hash = SEName.GetStableHashCode();

        public float ReductionPercent;
        private float _timer;

        protected override string SkillId => "Paladin_DivineProtection";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) ReductionPercent = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            // Read here only for the tooltip; the tick reads it again, so a talent change reaches
            // the heal before the tooltip is rebuilt.
            float heal = Talents.Stat("protectionheal");
            m_tooltip = heal > 0f
                ? $"Damage taken -{ReductionPercent:0}%\nHeal {heal:0.#}% of max Health per second"
                : $"Damage taken -{ReductionPercent:0}%";
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only the local player's own living character heals, so other clients that see this
            // effect don't.
            if (m_character == null || !m_character.IsOwner() || m_character.IsDead()
                || m_character != Player.m_localPlayer) return;

            _timer += dt;
            if (_timer < 1f) return;
            // Subtracting keeps the remainder: 0.6 then 0.5 reaches 1.1, heals once and carries
            // 0.1 forward.
            _timer -= 1f;

            float heal = Talents.Stat("protectionheal");
            float max = m_character.GetMaxHealth();
            // Talent 2 with max 200 restores 4 per tick; nothing happens at full health.
            if (heal > 0f && m_character.GetHealth() < max) m_character.Heal(max * heal / 100f, true);
        }
    }

    // Beacon of Light: receives a share of the Paladin's healing on others.
    public class SE_PAL_Beacon : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_Beacon";
        public static readonly int Hash = SEName.GetStableHashCode();

        public int SharePercent;

        protected override string SkillId => "Paladin_BeaconOfLight";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) SharePercent = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            m_tooltip = $"Beacon of Light: receives {SharePercent}% of the Paladin's healing on others";
        }
    }

    // Divine Intervention: the next killing blow leaves the holder alive. A halo marks it,
    // locally and for other players.
    public class SE_PAL_Intervention : PalEffect
    {
        public const string SEName = "ZallaRex_PAL_Intervention";
        public static readonly int Hash = SEName.GetStableHashCode();

        /// <summary>
        /// Shared by every instance: halos on characters this client doesn't own, keyed by
        /// character id.
        /// </summary>
        private static readonly Dictionary<ZDOID, GameObject> RemoteHalos = new Dictionary<ZDOID, GameObject>();

        public float SavedPercent;
        private GameObject _halo;

        protected override string SkillId => "Paladin_DivineIntervention";

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0) SavedPercent = itemLevel;
            if (skillLevel > 0f) m_ttl = skillLevel;
            EnsureIcon();
            m_tooltip = $"Death is denied: the next killing blow leaves you at {SavedPercent:0}% Health.";
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            // A halo failure is swallowed so the effect still starts; _halo stays null and Stop
            // skips it.
            try { _halo = PalVisuals.Halo(character); }
            catch { }
            Announce(true);
        }

        public override void Stop()
        {
            Announce(false);
            base.Stop();
            if (_halo != null) Object.Destroy(_halo);
        }

        private void Announce(bool on)
        {
            try
            {
                var view = m_character != null ? m_character.GetComponent<ZNetView>() : null;
                // Only the owning client sends, so there is one message per start or stop; errors
                // are swallowed.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;

                var pkg = new ZPackage();
                pkg.Write(on ? 45 : 46);
                pkg.Write(m_character.GetZDOID());
                // Lifetime is m_ttl, or 30 when unset, and at least 1: m_ttl 0.5 sends 1.
                if (on) pkg.Write(Mathf.Max(1f, m_ttl > 0f ? m_ttl : 30f));
                PalVisuals.SendPackage(pkg);
            }
            catch { }
        }

        internal static void RemoteShow(ZDOID id, float ttl)
        {
            try
            {
                // Clears any earlier halo for this id so a repeated show leaves one.
                RemoteHide(id);
                GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = found != null ? found.GetComponent<Character>() : null;
                if (c == null) return;

                var view = c.GetComponent<ZNetView>();
                // Skips characters this client owns; their halo comes from Setup.
                if (view != null && view.IsValid() && view.IsOwner()) return;

                GameObject halo = PalVisuals.Halo(c);
                if (halo == null) return;
                RemoteHalos[id] = halo;
                // Removed half a second after the lifetime even if no hide arrives: ttl 15 lasts
                // 15.5 seconds.
                Object.Destroy(halo, ttl + 0.5f);
            }
            catch { }
        }

        internal static void RemoteHide(ZDOID id)
        {
            // The entry goes even if the timer already destroyed the halo, which Unity reports as
            // null.
            if (RemoteHalos.TryGetValue(id, out var halo) && halo != null) Object.Destroy(halo);
            RemoteHalos.Remove(id);
        }
    }
}
