using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZallaRex.Paladin;
using ZallaRex.Warrior;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Arcane Barrier: an absorb shield. It soaks up damage until it breaks or its time runs out, and
    /// while it holds the Mage also takes <see cref="ReductionPercent"/> less damage (Balance.ReductionFactor).
    /// Its bubble is the Staff of Protection's, recoloured, and the other players are shown it too
    /// (PalVisuals FX 35 and 36, with the barrier's kind: 0 Arcane Barrier, 1 Blink Surge).
    /// </summary>
    public class SE_ZallaRex_ArcaneBarrier : StatusEffect
    {
        public const string SEName = "ZallaRex_ArcaneBarrier";
        public static readonly int Hash = SEName.GetStableHashCode();
        private static readonly int StaffShield = "Staff_shield".GetStableHashCode();

        // Bubble colours by kind.
        private static readonly Color[][] Colours =
        {
            new[] { new Color(0.5f, 0.4f, 1f), new Color(0.75f, 0.8f, 1f) },
            new[] { new Color(0.4f, 0.7f, 1f), new Color(0.9f, 0.95f, 1f) },
        };

        private static readonly Dictionary<(ZDOID, int), GameObject[]> Remote = new Dictionary<(ZDOID, int), GameObject[]>();

        internal static ConfigEntry<float> Reduction;

        /// <summary>Percent less damage taken while the Arcane Barrier holds.</summary>
        public static float ReductionPercent => Reduction != null ? Mathf.Max(0f, Reduction.Value) : 0f;

        /// <summary>Damage the barrier can still absorb.</summary>
        public float Absorb;
        private bool _broken;
        private float _lastHit;

        protected virtual int Kind => 0;

        public override void Setup(Character character)
        {
            base.Setup(character);
            try { Traverse.Create(this).Field<GameObject[]>("m_startEffectInstances").Value = Bubble(character, Kind); }
            catch { }
        }

        // itemLevel is the damage it absorbs, skillLevel its seconds. A recast tops it up again.
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
            {
                Absorb = itemLevel;
                _broken = false;
            }
            if (skillLevel > 0f) m_ttl = skillLevel;
            Describe();
            Announce(true);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            if (hit == null || _broken || Absorb <= 0f) return;
            float dmg = hit.GetTotalDamage();
            if (dmg <= 0f) return;
            float taken = Mathf.Min(dmg, Absorb);
            Absorb -= taken;
            hit.ApplyModifier((dmg - taken) / dmg);
            _broken = Absorb <= 0f;
            Describe();
            Vector3 at = m_character != null ? m_character.GetCenterPoint() : hit.m_point;
            try
            {
                if (_broken) MageFx.ElementBlast(at, Colours[Kind][0], Colours[Kind][1], false);
                else if (Time.time - _lastHit > 0.25f)
                {
                    _lastHit = Time.time;
                    SpellSounds.Play(SpellSounds.BarrierHit, at, 0.8f, 1f, 30f);
                }
            }
            catch { }
        }

        public override bool IsDone() => _broken || base.IsDone();

        public override void Stop()
        {
            Announce(false);
            ClearLocalStartEffects(this);
            base.Stop();
        }

        public override string GetIconText() => Mathf.CeilToInt(Absorb).ToString();

        public override string GetTooltipString() => m_tooltip;

        private void Describe()
        {
            m_tooltip = "Absorbs " + Mathf.CeilToInt(Absorb) + " more damage"
                + (Kind == 0 && ReductionPercent > 0f ? "\nTaking " + ReductionPercent.ToString("0.#") + "% less damage" : "");
        }

        // The owner tells the other players that its bubble goes up or down.
        private void Announce(bool on)
        {
            ZNetView view = m_character != null ? m_character.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(on ? 35 : 36);
            pkg.Write(m_character.GetZDOID());
            pkg.Write(Kind);
            if (on) pkg.Write(Mathf.Max(1f, m_ttl));
            try { PalVisuals.SendPackage(pkg); }
            catch { }
        }

        /// <summary>Removes a status effect's start effects made on this client only (no network view,
        /// so the game's own removal leaves them standing).</summary>
        public static void ClearLocalStartEffects(StatusEffect se)
        {
            if (se == null) return;
            Traverse<GameObject[]> field = Traverse.Create(se).Field<GameObject[]>("m_startEffectInstances");
            GameObject[] made = field.Value;
            if (made == null) return;
            foreach (GameObject g in made)
                if (g != null) Object.Destroy(g);
            field.Value = null;
        }

        /// <summary>Shows another player's barrier bubble on this client for the announced time.</summary>
        public static void RemoteShow(ZDOID owner, int n, float ttl)
        {
            RemoteHide(owner, n);
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(owner) : null;
            Character c = found != null ? found.GetComponent<Character>() : null;
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (c == null || (view != null && view.IsValid() && view.IsOwner())) return;
            GameObject[] made = Bubble(c, n);
            if (made == null) return;
            Remote[(owner, n)] = made;
            foreach (GameObject g in made)
                if (g != null) Object.Destroy(g, ttl + 0.5f);
        }

        /// <summary>Takes another player's barrier bubble down when its end is announced.</summary>
        public static void RemoteHide(ZDOID owner, int n)
        {
            if (!Remote.TryGetValue((owner, n), out GameObject[] made)) return;
            Remote.Remove((owner, n));
            foreach (GameObject g in made)
                if (g != null) Object.Destroy(g);
        }

        // The Staff of Protection's bubble around the character, made without network views and
        // recoloured to the barrier's kind.
        private static GameObject[] Bubble(Character c, int kind)
        {
            StatusEffect staff = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(StaffShield) : null;
            if (c == null || staff == null || staff.m_startEffects == null) return null;
            Color[] colour = Colours[Mathf.Clamp(kind, 0, Colours.Length - 1)];
            GameObject[] made;
            bool was = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                using (Fx.Hush()) made = staff.m_startEffects.Create(c.GetCenterPoint(), c.transform.rotation, c.transform, 1f, -1);
            }
            finally { ZNetView.m_forceDisableInit = was; }
            if (made == null) return null;
            foreach (GameObject g in made)
            {
                if (g == null) continue;
                VisualFx.Recolor(g, colour[0], colour[1]);
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                    foreach (Material m in r.materials)
                        if (m != null && m.HasProperty("_Color"))
                            m.SetColor("_Color", new Color(colour[0].r, colour[0].g, colour[0].b, m.GetColor("_Color").a));
            }
            return made;
        }
    }

    /// <summary>Blink Surge: the short barrier a blink leaves around the Mage. It absorbs like the
    /// Arcane Barrier but gives no damage reduction.</summary>
    public class SE_ZallaRex_BlinkBarrier : SE_ZallaRex_ArcaneBarrier
    {
        public new const string SEName = "ZallaRex_BlinkBarrier";
        public new static readonly int Hash = SEName.GetStableHashCode();

        protected override int Kind => 1;
    }
}
