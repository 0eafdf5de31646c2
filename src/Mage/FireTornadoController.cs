using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZallaRex.Paladin;

namespace ZallaRex.Mage
{
    // Fire Tornado: a fire column standing at a point for its duration. It burns, pulls and
    // chops whatever is inside it. Nearby players get a mirrored copy that deals no damage.
    // That copy is drawn as a spinning stack of whirls and has a colour palette, a light
    // and sound (a cast burst plus a fire loop).
    internal static class FireTornadoController
    {
        /// <summary>
        /// The V fields are used only by mirrored copies, which take them from the package.
        /// </summary>
        private sealed class Tornado
        {
            public Vector3 Center;
            public float Dps, TimeLeft, Radius, Tick, TickTimer;
            public float Pull, Chop, RefireTimer;
            public GameObject Column;
            public int Tier;
            public bool Visual;                 // mirrored copy (no damage, just the column)
            public float Height = 8f;
            public float VScale = 1f, VSpacing = 0.35f, VSpin = 720f, VBase = 7f, VRefire = 0.4f;
            public int VLayers = 6;
            public string VColour = "fire", VSounds = "", VCast = "";
            public float VBottom = 0.7f, VTop = 0.9f;
            public readonly List<GameObject> Visuals = new List<GameObject>();
        }

        private static readonly List<Tornado> Active = new List<Tornado>();
        private static GameObject _flamesPrefab;
        private static GameObject _burstPrefab;
        private const float BlackHoleVisualRadius = 8f;

        // ---- configurable visual ----
        internal static float VisualScale = 1f;   // whole-column scale
        internal static float LayerSpacing = 0.35f;  // gap between whirl layers = spacing x column diameter
        internal static float SpinSpeed = 720f;   // column rotation, degrees/second
        internal static float BaseRadius = 7f;    // radius the column is modelled at
        internal static float Refire = 0.4f;   // seconds between whirl respawns
        internal static int Layers = 6;     // stacked whirls making the column
        internal static float BottomWidth = 0.7f;  // bottom whirl width factor
        internal static float TopWidth = 0.9f;  // top whirl width factor
        internal static string Colour = "fire";  // whirl colour palette
        internal static string Sounds = "sfx_fader_firewall_fireburst,sfx_fire_loop";
        internal static string CastSound = "sfx_fader_firewall_start";
        private static readonly Color FireA = new Color(1f, 0.55f, 0.1f, 1f);
        private static readonly Color FireB = new Color(1f, 0.2f, 0.02f, 1f);
        /// <summary>
        /// At most 512 colliders are considered per chop tick.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[512];
        private static readonly HashSet<IDestructible> TickTrees = new HashSet<IDestructible>();
        private static GameObject _whirlPrefab;
        private static int _treeMask;

        public static void Spawn(Player p, Vector3 at, float dps, float duration, float radius, float tick, float pull, float chopPerSecond, int tier)
        {
            // The first damage tick lands 0.15 seconds after the spawn.
            var t = new Tornado { Center = at, Dps = dps, TimeLeft = duration, Radius = radius,
                Tick = tick, TickTimer = 0.15f, Pull = pull, Chop = chopPerSecond, Tier = tier };
            // match the caster column to the mirrored visual's height (both scale off the radius)
            float disc = BaseRadius * (radius / BaseRadius * VisualScale);
            t.Height = Mathf.Max(3f, (Layers - 1) * disc * LayerSpacing + disc * 1.2f);
            // The caster's own tornado has no column or whirls. It only deals damage and chops.
            Active.Add(t);
            // mirror the same tornado to every nearby player so they see it
            var pkg = new ZPackage();
            // ShowVisual reads these back in the same order, so the two must change together.
            pkg.Write(37);
            pkg.Write(at); pkg.Write(radius); pkg.Write(duration);
            pkg.Write(VisualScale); pkg.Write(Layers); pkg.Write(LayerSpacing); pkg.Write(SpinSpeed);
            pkg.Write(BaseRadius);
            pkg.Write(Refire);                                   // whirls respawn throughout the duration
            pkg.Write(Colour ?? "fire");
            pkg.Write(Sounds ?? "");
            pkg.Write(CastSound ?? "");
            pkg.Write(BottomWidth); pkg.Write(TopWidth);         // funnel taper
            PalVisuals.SendPackage(pkg);
        }

        // Draws the tornado on a remote player from a tornado package (purely cosmetic).
        internal static void ShowVisual(ZPackage pkg)
        {
            var at = pkg.ReadVector3(); float radius = pkg.ReadSingle(); float dur = pkg.ReadSingle();
            var t = new Tornado { Center = at, TimeLeft = dur, Radius = radius, Visual = true };
            // Network values are clamped before use. The floor on VBase keeps the divisions in
            // FireWhirls off zero.
            t.VScale = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 5f);
            t.VLayers = Mathf.Clamp(pkg.ReadInt(), 1, 12);
            t.VSpacing = Mathf.Clamp(pkg.ReadSingle(), 0.2f, 3f);
            t.VSpin = pkg.ReadSingle();
            t.VBase = Mathf.Max(0.5f, pkg.ReadSingle());
            t.VRefire = Mathf.Clamp(pkg.ReadSingle(), 0.2f, 5f);
            t.VColour = pkg.ReadString(); t.VSounds = pkg.ReadString(); t.VCast = pkg.ReadString();
            t.VBottom = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 3f);
            t.VTop = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 3f);

            t.Column = new GameObject("ZallaRex_FireTornadoColumn");
            t.Column.transform.position = at;
            t.Column.AddComponent<TornadoSpin>().DegreesPerSecond = t.VSpin;
            var light = new GameObject("light").AddComponent<Light>();
            light.transform.SetParent(t.Column.transform, false);
            light.transform.localPosition = Vector3.up * radius;
            light.type = LightType.Point; light.color = new Color(1f, 0.5f, 0.15f); light.range = radius * 4f; light.intensity = 2.5f;
            t.Visuals.Add(t.Column);

            // This is the same height formula as Spawn, using the received values.
            float disc = t.VBase * (radius / t.VBase * t.VScale);
            t.Height = Mathf.Max(3f, (t.VLayers - 1) * disc * t.VSpacing + disc * 1.2f);
            FireWhirls(t);        // draws the first layer set now; repeated each Refire sec
            PlaySounds(t);
            Burst(at);
            // Visual copies are ticked too. That counts down their life and refires the whirls.
            Active.Add(t);
        }

        // Lays a fresh stack of whirls up a visual tornado's column.
        private static void FireWhirls(Tornado t)
        {
            if (t.Column == null) return;
            if (_whirlPrefab == null)
                _whirlPrefab = FxPreview.Load("fx_fallenfalkyrie_spin");
            if (_whirlPrefab == null) return;
            bool coloured = FxPreview.TryColors(t.VColour ?? "fire", out var ca, out var cb);
            // With radius 7 and scale 1, layers sit 7 × 0.35 = 2.45 apart.
            float cr = (t.Radius / t.VBase) * t.VScale;               // column scale
            float disc = t.VBase * cr * t.VSpacing;                   // slab thickness
            for (int i = 0; i < t.VLayers; i++)
            {
                // per-layer width tapers from the bottom radius to the top radius
                float k = t.VLayers > 1 ? (float)i / (t.VLayers - 1) : 0f;
                float layerR = cr * Mathf.Lerp(t.VBottom, t.VTop, k);
                var w = ZallaRex.Warrior.VisualFx.SpawnVisual(_whirlPrefab,
                    t.Column.transform.position + Vector3.up * (i * disc),
                    Quaternion.Euler(0f, i * 47f, 0f));    // stagger spin so it doesn't look stiff
                if (w == null) continue;
                w.transform.SetParent(t.Column.transform, true);
                ZallaRex.Warrior.VisualFx.ScaleParticles(w, layerR);
                if (coloured) ZallaRex.Warrior.VisualFx.Recolor(w, ca, cb);
                // The whirls' own audio is muted, so only PlaySounds is heard.
                foreach (var src in w.GetComponentsInChildren<AudioSource>(true)) { src.Stop(); src.mute = true; }
                ZallaRex.Warrior.VisualFx.PlayAll(w);
                // Each set lives three refires plus a second, so sets overlap. At 0.4 seconds that
                // is 2.2 seconds.
                UnityEngine.Object.Destroy(w, t.VRefire * 3f + 1f);
            }
        }

        // Plays the configured cast + loop sounds near a visual tornado.
        private static void PlaySounds(Tornado t)
        {
            Vector3 pos = t.Center + Vector3.up * 1.5f;
            if (!string.IsNullOrEmpty(t.VCast))
            {
                var clip = FxPreview.Load(t.VCast.Trim());
                var holder = clip != null ? ZallaRex.Warrior.VisualFx.SpawnVisual(clip, pos, Quaternion.identity) : null;
                // The cast sound is a one-off. The loops below are parented to the column and go
                // when End destroys it.
                if (holder != null) UnityEngine.Object.Destroy(holder, 6f);
            }
            foreach (var s in (t.VSounds ?? "").Split(','))
            {
                string name = s.Trim();
                if (name.Length == 0) continue;
                var loop = FxPreview.Load(name);
                var h = loop != null ? ZallaRex.Warrior.VisualFx.SpawnVisual(loop, pos, Quaternion.identity) : null;
                if (h == null) continue;
                h.transform.SetParent(t.Column.transform, true);
                foreach (var src in h.GetComponentsInChildren<AudioSource>(true))
                { src.loop = true; if (!src.isPlaying) src.Play(); }
            }
        }

        // Sparks + a flash + boom at a point (used on spawn and end).
        private static void Burst(Vector3 at)
        {
            MageFx.Impact("StaffFireball", at, 1f, true);
        }

        // Removes every tornado and its visuals at once.
        internal static void Reset()
        {
            // Unlike End, this gives no burst.
            foreach (var t in Active)
                foreach (var v in t.Visuals)
                    if (v != null) UnityEngine.Object.Destroy(v);
            Active.Clear();
        }

        private static void End(Tornado t)
        {
            foreach (var v in t.Visuals)
                if (v != null) UnityEngine.Object.Destroy(v);
            if (t.Visual) Burst(t.Center);
        }

        private static void Tick(Player p, float dt)
        {
            // Walking backwards lets RemoveAt drop finished tornadoes without skipping one.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var t = Active[i];
                if (!t.Visual) t.TickTimer -= dt;

                if (!t.Visual && t.TickTimer <= 0f)   // a visual copy deals no damage (the caster's does)
                {
                    // Adding keeps the tick rhythm. A long frame still deals only one tick.
                    t.TickTimer += t.Tick;

                    // chop trees and stakes the tornado touches
                    ChopTrees(p, t);

                    foreach (var c in Character.GetAllCharacters())
                    {
                        if (c == null || c == p || c.IsDead() || !MageSkill.IsEnemy(c)) continue;
                        // cylindrical hit check at the character's own height, so a flyer
                        // above the column's base is still caught inside its height
                        Vector3 toChar = c.transform.position - t.Center;
                        // The hit zone runs from 2 below the base up to the column height.
                        if (toChar.y < -2f || toChar.y > t.Height) continue;
                        var flat = new Vector3(toChar.x, 0f, toChar.z);
                        if (flat.magnitude > t.Radius + c.GetRadius()) continue;

                        var hit = new HitData();
                        hit.m_skill = Skills.SkillType.ElementalMagic;
                        // Damage per tick is Dps × Tick, so 30 Dps at a 0.5 tick is 15 fire.
                        hit.m_damage.m_fire = t.Dps * t.Tick;
                        hit.m_point = c.GetCenterPoint();
                        hit.m_ranged = true;
                        // push toward the column's centre
                        hit.m_dir = flat.sqrMagnitude > 0.01f ? -flat.normalized : Vector3.up;
                        // Within 0.8 of the axis, no pull is applied.
                        hit.m_pushForce = flat.magnitude > 0.8f ? t.Pull : 0f;
                        hit.m_staggerMultiplier = 0.2f;
                        hit.SetAttacker(p);
                        MageSkill.SpellHit(c, hit, SpellPower.Share("Mage_FireTornado"), "Mage_FireTornado");
                    }
                }
                if (t.Visual)                              // refire only the visual copy
                {
                    t.RefireTimer += dt;
                    // No new set is laid in the last half refire interval.
                    if (t.RefireTimer >= t.VRefire && t.TimeLeft > t.VRefire * 0.5f)
                    {
                        t.RefireTimer = 0f;
                        FireWhirls(t);                     // fresh stack of whirls
                    }
                }
                t.TimeLeft -= dt;
                if (t.TimeLeft <= 0f) { End(t); Active.RemoveAt(i); }
            }
        }

        // Chops trees and stakes within the tornado footprint (caster's copy only).
        private static void ChopTrees(Player p, Tornado t)
        {
            if (t.Chop <= 0f) return;                      // no chopping configured
            // The mask is built on the first chop instead of at load.
            if (_treeMask == 0)                            // tornado runs on the caster only, so no startup cost
                _treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            // Clearing this set makes each destructible take one hit per tick, even with several
            // colliders.
            TickTrees.Clear();                             // a destructible can own several colliders
            // The sphere is raised 2 above the centre.
            int count = Physics.OverlapSphereNonAlloc(t.Center + Vector3.up * 2f, t.Radius, Overlaps, _treeMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var col = Overlaps[i];
                if (col == null) continue;
                var d = col.GetComponentInParent<IDestructible>();
                if (!MageFx.IsWoody(d) || !TickTrees.Add(d)) continue;
                var hit = new HitData();
                hit.m_damage.m_chop = t.Chop * t.Tick;
                hit.m_toolTier = (short)t.Tier;
                hit.m_point = ZallaRex.Warrior.VisualFx.SafeClosestPoint(col, t.Center + Vector3.up);
                hit.m_dir = (hit.m_point - t.Center).sqrMagnitude > 0.01f ? (hit.m_point - t.Center).normalized : Vector3.forward;
                hit.m_hitCollider = col;
                hit.SetAttacker(p);
                try { d.Damage(hit); } catch { }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance, float dt)
            {
                // Both the caster's tornadoes and the mirrored copies advance only through the
                // local player's update.
                if (Active.Count == 0 || __instance != Player.m_localPlayer) return;
                Tick(__instance, dt);
            }
        }
    }

    // One flame riding a rising, widening spiral inside a spinning funnel.
    internal sealed class FunnelFlame : MonoBehaviour
    {
        public float Phase;
        public float Angle;
        public float Height = 6f;
        public float BottomRadius = 1f;
        public float TopRadius = 5f;
        public float RiseSpeed = 0.5f;
        public float Spin = 540f;

        public void Apply()
        {
            // rise wraps between 0 and 1. Squaring it widens the spiral late: at rise 0.5 it is a
            // quarter of the way from bottom to top radius.
            float rise = Phase - Mathf.Floor(Phase);
            float r = Mathf.Lerp(BottomRadius, TopRadius, rise * rise);
            float rad = Angle * Mathf.Deg2Rad;
            transform.localPosition = new Vector3(Mathf.Cos(rad) * r, rise * Height, Mathf.Sin(rad) * r);
        }

        private void Update()
        {
            Phase += RiseSpeed * UnityEngine.Time.deltaTime;
            Angle += Spin * UnityEngine.Time.deltaTime;
            Apply();
        }
    }

    // Spins its object round the world up axis.
    internal sealed class TornadoSpin : MonoBehaviour
    {
        public float DegreesPerSecond = 360f;

        private void Update()
        {
            transform.Rotate(0f, DegreesPerSecond * UnityEngine.Time.deltaTime, 0f, Space.World);
        }
    }

    // FROST ARMOR (MR_IceVeins): an absorb shield sized by the talent's stat. Refills
    // only when no damage has been taken for 20s; one shield, just refreshed/replaced.
    // Absorbs incoming hits before the player loses HP.
    internal static class FrostArmor
    {
        internal const string TalentId = "MR_IceVeins";
        internal const string StatKey = "frostarmor";
        internal const float RefillAfter = 20f;
        internal static int Hash;
        private static float _amount, _next;
        /// <summary>
        /// The very negative start lets the shield fill on the first tick.
        /// </summary>
        private static float _lastHit = -999f;
        internal static float Amount { get { return _amount; } }

        internal static void Register()
        {
            Hash = SkillEffects.Add<SE_ZallaRex_FrostArmor>(StatKey, "Frost Armor", "dmg_frost");
            SkillEffects.BeforeHitOnMe.Add(OnHitMe);
        }

        // Soaks up the incoming hit from the absorb pool before it reaches the player.
        private static void OnHitMe(HitData hit)
        {
            if (hit == null) return;
            float total = hit.GetTotalDamage();
            if (total <= 0f) return;
            // Any hit restarts the 20-second wait, even when the shield is empty.
            _lastHit = UnityEngine.Time.time;               // any hit resets the 20s refill
            if (_amount <= 0f) return;

            float absorbed = Mathf.Min(total, _amount);
            _amount -= absorbed;
            // Total 100 against a shield of 30 gives 0.7, so 70 gets through. The guard above
            // keeps total above zero.
            hit.ApplyModifier((total - absorbed) / total);  // scales every damage type — shield covers the whole hit
            if (_amount <= 0f)
            {
                _amount = 0f;
                var p = Player.m_localPlayer;
                if (p != null) Burst(p);
            }
            Show();
        }

        // Keep the shield refreshed while it's wanted (refill only if you've been unhurt
        // for RefillAfter). Called from the food tick.
        internal static void Tick(Player p)
        {
            if (UnityEngine.Time.time < _next) return;
            // The refill check runs at most every 0.25 seconds.
            _next = UnityEngine.Time.time + 0.25f;

            float max = Talents.Stat(StatKey);
            if (max <= 0f || p.IsDead())
            {
                _amount = 0f;
                if (p.IsDead()) _lastHit = UnityEngine.Time.time;   // dying resets the wait too
                Show(); return;
            }
            // The shield shrinks to match if the stat has dropped.
            if (_amount > max) _amount = max;                         // cap to the current max
            // Refill is all at once, never gradual.
            if (_amount < max && UnityEngine.Time.time - _lastHit >= RefillAfter)
            {
                _amount = max; Burst(p);                          // unhurt long enough -> refill
            }
            Show();
        }

        private static void Burst(Player p)
        {
            try { MageFx.Impact("StaffIceShards", p.GetCenterPoint(), 0.7f, false); } catch { }
        }

        private static void Show()
        {
            var p = Player.m_localPlayer;
            var se = p != null ? p.GetSEMan() : null;
            if (se == null || Hash == 0) return;
            var cur = se.GetStatusEffect(Hash) as SE_ZallaRex_FrostArmor;

            if (_amount <= 0f)
            {
                // Amount is zeroed before removal so the icon shows 0 if removal fails.
                if (cur != null) { cur.Amount = 0f; try { se.RemoveStatusEffect(Hash, true); } catch { } }
                return;
            }
            // It is added without a timer. IsDone never ends it, so only Show removes it.
            if (cur == null) cur = se.AddStatusEffect(Hash, false, 0, 0f, -1) as SE_ZallaRex_FrostArmor;
            if (cur == null) return;
            cur.Amount = _amount;
            cur.m_tooltip = string.Format("Absorbs {0} damage. Refills {1:0} s after you were last hit.",
                Mathf.CeilToInt(_amount), RefillAfter);
        }
    }

    // The shield's status bar icon: counts the remaining absorb.
    public class SE_ZallaRex_FrostArmor : StatusEffect, IZallarexNoTimer, IZallarexLabel
    {
        public float Amount;
        public string Label { get { return Mathf.CeilToInt(Amount).ToString(); } }
        public override string GetIconText() { return Mathf.CeilToInt(Amount).ToString(); }
        public override bool IsDone() { return false; }     // lives until the absorb runs out / refreshes
    }

    // Tick that keeps frost armor topped up (FrostArmor.Tick throttles itself to every 0.25s).
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FrostArmorTickPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { FrostArmor.Tick(__instance); } catch { }
        }
    }
}
