/*
 * Draws lightning tethers, ticks the arc tether, runs the Bitter Cold talent and defines the
 * Blizzard skill. TetherBeam builds child line renderers and lights in Init or InitLink, and
 * Update redraws them until Stop starts a short dissolve. A Harmony postfix on Player.UpdateFood
 * calls ArcTether.Tick for the local player. BitterCold.Register hooks two handlers: frost hits
 * add stacks, and damage taken gets bigger while the target is frozen. The stack status effect
 * calls Burst when its pool fills. Mage_Blizzard reads its config, clamps it and hands it to
 * BlizzardController.Begin, then starts its cooldown.
 */
using System;
using System.Text;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Component on its own GameObject that owns every child renderer and light. Call Init or
    /// InitLink before the first Update. With neither, the null caster makes Update call Stop, and
    /// the object destroys itself on that same frame.
    /// </summary>
    internal sealed class TetherBeam : MonoBehaviour
    {
        private Character _caster;
        private Character _target;
        /// <summary>
        /// Hand bones stay null when the animator isn't humanoid or can't be read; Hand then uses a
        /// fixed offset from the caster.
        /// </summary>
        private Transform _right, _left;
        private LineRenderer _core, _glow, _second, _secondGlow;
        private readonly System.Collections.Generic.List<LineRenderer> _handArcs = new System.Collections.Generic.List<LineRenderer>();
        private Light _handLight, _hitLight;
        /// <summary>
        /// Countdown timers for the next path re-roll, impact burst and crack sound; each fires
        /// once it drops to zero or below.
        /// </summary>
        private float _reshape, _spark, _crack, _age;
        /// <summary>
        /// Counts seconds since Stop; the dissolve lasts 0.2 s.
        /// </summary>
        private float _fade = -1.0f; // -1 = alive; >=0 = dissolving
        private bool _link; // staff chain: flat tether, no hands

        /// <summary>
        /// Harmony field accessor that reads Character's private m_animator field.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Animator> AnimatorRef = HarmonyLib.AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        internal void Init(Character caster, Character target)
        {
            _caster = caster;
            _target = target;
            try
            {
                // Any failure here is swallowed, which leaves both bones null.
                Animator anim = AnimatorRef(caster);
                if (anim != null && anim.isHuman)
                {
                    _right = anim.GetBoneTransform(HumanBodyBones.RightHand);
                    _left = anim.GetBoneTransform(HumanBodyBones.LeftHand);
                }
            }
            catch { }

            // --- arc looks ---
            _core = Line("core", 0.09f, new Color(0.95f, 0.98f, 1.0f, 1f));
            _glow = Line("glow", 0.38f, new Color(0.4f, 0.62f, 1.0f, 0.5f));
            _second = Line("second", 0.04f, new Color(0.85f, 0.93f, 1f, 0.9f));
            _secondGlow = Line("secondGlow", 0.16f, new Color(0.4f, 0.62f, 1.0f, 0.35f));
            // Arcs crawling around the hands; each is re-rolled on its own in Update.
            for (int i = 0; i < 4; i++)
                _handArcs.Add(Line("handArc" + i, 0.025f, new Color(0.8f, 0.9f, 1f, 0.9f)));

            var hand = new GameObject("handLight");
            hand.transform.SetParent(transform, false);
            // Update moves this light onto the right hand every frame and sets its intensity to
            // 1.6 × jitter.
            _handLight = Paladin.PalVisuals.AddLight(hand, 4f, 1.6f);
            _handLight.color = ArcTether.Arc;
            var hit = new GameObject("hitLight");
            hit.transform.SetParent(transform, false);
            _hitLight = Paladin.PalVisuals.AddLight(hit, 5f, 2f);
            _hitLight.color = ArcTether.Arc;

            // Removes the object after 120 s even if Stop is never called.
            Destroy(gameObject, 120f); // safety
        }

        private LineRenderer Line(string name, float width, Color color)
        {
            var o = new GameObject(name);
            // The line uses world-space points, so this parent's transform doesn't move or rotate
            // the drawn path.
            o.transform.SetParent(transform, false);
            var lr = o.AddComponent<LineRenderer>();
            // Share the stock line material by reference instead of creating a material instance.
            lr.sharedMaterial = Warrior.SpeedLines.GetMaterial();
            lr.useWorldSpace = true;
            // This width only holds until the first Update, which overwrites widthMultiplier every
            // frame with its own base width times jitter.
            lr.widthMultiplier = width;
            lr.startColor = color;
            lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            // View alignment turns the flat strip toward the camera so it never shows edge-on.
            lr.alignment = LineAlignment.View;
            return lr;
        }

        /// Staff variant: a flat two-node tether, no hand arcs. Same dissolve ending.
        internal void InitLink(Character from, Character to)
        {
            // With _link set, Update hands off to UpdateLink. Only _core, _glow and _hitLight
            // exist in this mode; the second arc, the hand arcs and the hand light are never made.
            _link = true;
            _caster = from;
            _target = to;
            _core = Line("core", 0.07f, new Color(0.95f, 0.98f, 1.0f, 1f));
            _glow = Line("glow", 0.3f, new Color(0.4f, 0.62f, 1.0f, 0.5f));
            var hit = new GameObject("hitLight");
            hit.transform.SetParent(transform, false);
            _hitLight = Paladin.PalVisuals.AddLight(hit, 4f, 1.6f);
            _hitLight.color = ArcTether.Arc;
            Destroy(gameObject, 120f);
        }

        /// Start the dissolve ending.
        internal void Stop()
        {
            // Repeated calls don't restart the fade, because only the first one moves _fade off
            // -1.
            if (_fade < 0.0f) _fade = 0.0f;
        }

        private Vector3 Hand(Transform bone, float side)
        {
            // With a bone, the point is 0.12 m in front of it. Without one, side +1 puts the point
            // 0.25 m to the caster's right and side -1 puts it to the left, 1.4 m up and 0.5 m
            // forward.
            if (bone != null)
                return bone.position + _caster.transform.forward * 0.12f;
            // fallback if the animator bone can't be read
            return _caster.transform.position + Vector3.up * 1.4f
                 + _caster.transform.forward * 0.5f
                 + _caster.transform.right * 0.25f * side;
        }

        /// Re-roll a jagged path between two points: midpoints pushed off the line.
        private static void Jag(LineRenderer lr, Vector3 a, Vector3 b, float spread, float segLen)
        {
            if (lr == null) return;
            // One segment per segLen of distance, clamped to 3..40. For 10 m with segLen 0.6: 10 /
            // 0.6 ≈ 16.7, which rounds up to 17 segments and 18 points.
            int segments = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / segLen), 3, 40);
            var pts = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                pts[i] = Vector3.Lerp(a, b, t);
                // endpoints stay put (attached); the middle crawls
                if (i > 0 && i < segments)
                    pts[i] += UnityEngine.Random.insideUnitSphere * spread * Mathf.Sin(t * Mathf.PI);
            }
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
        }

        private void Update()
        {
            // A dead or missing end calls Stop rather than destroying the object, so the beam
            // dissolves; calling it every frame does no harm.
            if (_caster == null || _target == null || _caster.IsDead() || _target.IsDead()) Stop();
            _age += Time.deltaTime;

            // --- dissolve ending: the whole arc shrinks to nothing ---
            float k = 1.0f;
            if (_fade >= 0.0f)
            {
                _fade += Time.deltaTime;
                // k falls in a straight line from 1 to 0 over 0.2 s. At 0.1 s, k = 0.5; at 0.2 s,
                // k = 0 and the object is destroyed.
                k = Mathf.Clamp01(1.0f - _fade / 0.2f);
                // A null end destroys the object at once, even mid-fade, so later frames never
                // dereference it.
                if (k <= 0.0f || _caster == null || _target == null)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            if (_link)
            { UpdateLink(k); return; }

            // Side signs match Hand's fallback: +1 for the right hand, -1 for the left.
            Vector3 rh = Hand(_right, 1.0f), lh = Hand(_left, -1.0f);
            Vector3 to = _target.GetCenterPoint();

            // Re-roll the jagged paths every 45ms.
            _reshape -= Time.deltaTime;
            if (_reshape <= 0.0f)
            {
                _reshape = 0.045f;
                // Jitter grows with length, at 3% of the distance. At 10 m that gives 0.3; at 5 m,
                // 0.15 is clamped up to 0.25; at 30 m, 0.9 is clamped down to 0.7.
                float spread = Mathf.Clamp(Vector3.Distance(rh, to) * 0.03f, 0.25f, 0.7f);
                Jag(_core, rh, to, spread, 0.6f);
                // The glow copies the core's fresh points so both layers trace one path. The count
                // must be set before SetPositions.
                _glow.positionCount = _core.positionCount;
                var pts = new Vector3[_core.positionCount];
                _core.GetPositions(pts);
                _glow.SetPositions(pts);
                // second arc: left hand to a wandering midpoint (a branching spark)
                Vector3 mid2 = Vector3.Lerp(rh, to, 0.35f) + UnityEngine.Random.insideUnitSphere * 0.3f;
                Jag(_second, lh, mid2, 0.18f, 0.4f);
                _secondGlow.positionCount = _second.positionCount;
                pts = new Vector3[_second.positionCount];
                _second.GetPositions(pts);
                _secondGlow.SetPositions(pts);
                // hand arcs: each crawls around its own hand in a 0.2-0.45m jitter sphere
                for (int i = 0; i < _handArcs.Count; i++)
                {
                    // Even indexes start at the right hand and odd ones at the left, so the four
                    // arcs split two per hand.
                    Vector3 src = i % 2 == 0 ? rh : lh;
                    Jag(_handArcs[i], src, src + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.2f, 0.45f), 0.08f, 0.1f);
                }
            }

            // --- flicker: width + intensity jitter every frame ---
            float jitter = UnityEngine.Random.Range(0.75f, 1.15f) * k;
            _core.widthMultiplier = 0.09f * jitter;
            _glow.widthMultiplier = 0.38f * jitter;
            _second.widthMultiplier = 0.04f * jitter;
            _secondGlow.widthMultiplier = 0.16f * jitter;
            foreach (var hand in _handArcs) hand.widthMultiplier = 0.025f * jitter;
            if (_handLight != null) { _handLight.transform.position = rh; _handLight.intensity = 1.6f * jitter; }
            if (_hitLight != null) { _hitLight.transform.position = to; _hitLight.intensity = 2.0f * jitter; }

            // A dissolving beam spawns no impacts and plays no cracks.
            if (_fade >= 0.0f) return; // dissolving: no new sparks

            // --- on-hit flare: a little branch burst where the arc lands, plus crack SFX ---
            _spark -= Time.deltaTime;
            if (_spark <= 0.0f)
            {
                _spark = 0.35f;
                // An impact every 0.35 s at the target; exceptions are ignored so they can't stop
                // the frame.
                try { MageFx.Impact("StaffLightning", to, 0.5f, true); } catch { }
            }
            _crack -= Time.deltaTime;
            if (_crack <= 0.0f)
            {
                // Random gaps of 0.25–0.45 s. Each crack plays at a random point on the straight
                // line from the right hand to the target.
                _crack = UnityEngine.Random.Range(0.25f, 0.45f);
                SpellSounds.Local("zallarex_chainlightning_crack", Vector3.Lerp(rh, to, UnityEngine.Random.value), 0.45f, UnityEngine.Random.Range(0.9f, 1.25f), 40f);
            }
        }

        /// Linked-enemy frame (staff chain): the flat caster→target look minus the hand arcs.
        private void UpdateLink(float k)
        {
            // Link mode goes center to center, with no hand positions.
            Vector3 a = _caster.GetCenterPoint(), to = _target.GetCenterPoint();
            _reshape -= Time.deltaTime;
            if (_reshape <= 0.0f)
            {
                _reshape = 0.05f;
                // Re-rolled every 0.05 s, with spread clamped to 0.2–0.6 m.
                Jag(_core, a, to, Mathf.Clamp(Vector3.Distance(a, to) * 0.03f, 0.2f, 0.6f), 0.6f);
                _glow.positionCount = _core.positionCount;
                var pts = new Vector3[_core.positionCount];
                _core.GetPositions(pts);
                _glow.SetPositions(pts);
            }
            float jitter = UnityEngine.Random.Range(0.75f, 1.15f) * k;
            _core.widthMultiplier = 0.07f * jitter;
            _glow.widthMultiplier = 0.3f * jitter;
            if (_hitLight != null) { _hitLight.transform.position = to; _hitLight.intensity = 1.6f * jitter; }
            if (_fade >= 0.0f) return;
            _spark -= Time.deltaTime;
            // A slower pace than the full beam: impacts every 0.4 s and cracks every 0.35–0.6 s,
            // at lower volume.
            if (_spark <= 0.0f) { _spark = 0.4f; try { MageFx.Impact("StaffLightning", to, 0.4f, true); } catch { } }
            _crack -= Time.deltaTime;
            if (_crack <= 0.0f)
            {
                _crack = UnityEngine.Random.Range(0.35f, 0.6f);
                SpellSounds.Local("zallarex_chainlightning_crack", Vector3.Lerp(a, to, UnityEngine.Random.value), 0.35f, UnityEngine.Random.Range(0.9f, 1.25f), 40f);
            }
        }
    }
    /// <summary>
    /// Postfix on Player.UpdateFood, used as a regular tick for the arc tether.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class ArcTetherTickPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's instance runs the tick.
            if (__instance != Player.m_localPlayer) return;
            try { ArcTether.Tick(__instance); }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Arc Tether: " + e.Message); }
        }
    }

    // ---------------------------------------------------------------------
    // Bitter Cold — MR_Permafrost.
    //
    // Each frost HIT the caster deals adds a Bitter Cold stack to that target. At the rank's stack count the target
    // is rooted and takes more frost damage for a few seconds.
    // ---------------------------------------------------------------------
    internal static class BitterCold
    {
        internal const string TalentId = "MR_Permafrost";
        internal const string StatKey = "bittercold";
        internal const float StackSeconds = 10f;
        internal const float RootSeconds = 1f;
        internal const float FrozenSeconds = 5f;     // frost-damage amplification window after the freeze
        internal const float FrostTakenPct = 10f;    // +10% frost taken while frozen

        /// <summary>
        /// These stay zero until Register runs, and both hit handlers return early while they are
        /// zero.
        /// </summary>
        internal static int StackHash, FrozenHash;

        /// 35 - 5×rank, never below 5; 0 without the talent.
        internal static int StacksAtRank(int rank) { return rank > 0 ? Mathf.Max(5, 35 - 5 * rank) : 0; }

        internal static void Register()
        {
            StackHash = SkillEffects.Add<SE_ZallaRex_BitterCold>(StatKey, "Bitter Cold", "dmg_frost");
            FrozenHash = SkillEffects.Debuff("frozenthrough", "Frozen Through", "dmg_frost");
            // After-hit adds stacks; damage-taken applies the frozen boost.
            SkillEffects.AfterHit.Add(OnMyHit);
            SkillEffects.DamageTaken.Add(OnTaken);
        }

        private static void OnMyHit(Character target, HitData hit, bool crit)
        {
            // Only hits that carry some frost damage count; other damage types add nothing.
            if (target == null || hit == null || hit.m_damage.m_frost <= 0f || target.IsDead() || BitterCold.StackHash == 0) return;
            // The talent stat is rounded to a rank. With no rank, StacksAtRank gives 0 and nothing
            // is applied.
            int count = BitterCold.StacksAtRank(Mathf.RoundToInt(Talents.Stat(BitterCold.StatKey)));
            if (count <= 0) return;
            SkillEffects.Debuff(target, BitterCold.StackHash, BitterCold.StackSeconds, count, 0f);
        }

        private static float OnTaken(Character target, HitData hit)
        {
            if (BitterCold.FrozenHash != 0 && hit.m_damage.m_frost > 0f && SkillEffects.Has(target, BitterCold.FrozenHash))
                hit.m_damage.m_frost *= 1f + BitterCold.FrostTakenPct / 100f;
            return 1f;
        }

        /// The actual freeze.
        internal static void Burst(Character c)
        {
            if (c == null || c.IsDead()) return;
            // Roots for 1 s, then applies the frozen debuff with a count of 1 for 5 s.
            MageRoot.Apply(c, RootSeconds);
            SkillEffects.Debuff(c, BitterCold.FrozenHash, BitterCold.FrozenSeconds, 1, 0f);   // +10% frost taken for 5s
            try { MageFx.ElementBlast(c.GetCenterPoint(), new Color(0.6f, 0.85f, 1f)); } catch { }
        }

        internal static string Describe(int rank)
        {
            var sb = new StringBuilder();
            // Rank 0 shows the rank-1 text. The next-rank line appears only for ranks 1 and 2:
            // rank 1 shows 30 stacks with "Next rank: 25 stacks".
            int shown = Mathf.Max(1, rank);
            sb.AppendLine(Text(StacksAtRank(shown)));
            if (rank > 0 && rank < 3)
                sb.AppendLine(string.Format("\n<color=#9a9a9a>Next rank:</color> {0} stacks", StacksAtRank(rank + 1)));
            return sb.ToString();
        }

        private static string Text(int stacks)
        {
            return "Each hit of frost damage you deal adds a stack of Bitter Cold to the enemy. "
                 + string.Format("At {0} stacks, the enemy is ", stacks)
                 + string.Format("rooted for {0:0.#}s and takes {1:0}% more frost damage for {2:0.#}s.", RootSeconds, FrostTakenPct, FrozenSeconds);
        }
    }

    /// <summary>Bitter Cold's per-target stack pool as a status effect; reaching the stack count triggers the freeze.</summary>
    public class SE_ZallaRex_BitterCold : SE_ZallaRex_SkillDebuff, IZallarexLabel
    {
        /// <summary>
        /// Set once the pool is used up or blocked; IsDone then ends the effect.
        /// </summary>
        private bool _spent;

        public string Label => "x" + Mathf.Max(1, Stacks);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // An already frozen target keeps the pool spent.
            if (m_character == null) return;
            // A target that is already frozen can't build a new pool: its stacks are zeroed and
            // the effect ends.
            if (SkillEffects.Has(m_character, BitterCold.FrozenHash)) { Stacks = 0; _spent = true; return; }
            // The threshold comes from bits 8–15 of itemLevel, with a minimum of 1. For example,
            // itemLevel 0x1E00 gives 30.
            int rank = Mathf.Max(1, (itemLevel >> 8) & 0xFF);
            if (Stacks < rank) return;
            // Stacks are cleared and the effect marked spent before Burst, so the freeze fires
            // once and this effect ends.
            Stacks = 0; _spent = true;
            BitterCold.Burst(m_character);
        }

        public override bool IsDone() => _spent || base.IsDone();
    }

    public sealed class Mage_Blizzard : MageSkill
    {
        public const string InternalName = "Mage_Blizzard";

        private readonly BepInEx.Configuration.ConfigEntry<float> _tick, _density, _burstEvery;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _follow, _weather;

        public Mage_Blizzard() : base(InternalName, "Blizzard", "Call down a freezing storm around you. Every enemy inside the blizzard takes frost damage every second, chilling and slowing them.")
        {
            _definition.MinLvlValue = Cfg<float>("MIN Lvl Frost Damage Per Second", 27f, "Frost damage per second to each enemy inside (Min Lvl)");
            _definition.MaxLvlValue = Cfg<float>("MAX Lvl Frost Damage Per Second", 215f, "Frost damage per second to each enemy inside (Max Lvl)");
            _definition.MinLvlDuration = Cfg<float>("MIN Lvl Duration", 8f, "How long the blizzard lasts, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg<float>("MAX Lvl Duration", 16f, "How long the blizzard lasts, in seconds (Max Lvl)");
            _definition.MinLvlAoE = Cfg<int>("MIN Lvl Storm Radius (m)", 15, "Blizzard radius in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg<int>("MAX Lvl Storm Radius (m)", 25, "Blizzard radius in meters (Max Lvl).");
            _definition.MinLvlManacost = Cfg<float>("MIN Lvl Manacost", 150f, "Eitr cost (Min Lvl)");
            // Both cost and cooldown fall as the level rises: Eitr from 150 to 100, cooldown from
            // 150 to 60.
            _definition.MaxLvlManacost = Cfg<float>("MAX Lvl Manacost", 100f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg<float>("MIN Lvl Cooldown", 150f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg<float>("MAX Lvl Cooldown", 60f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg<int>("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg<int>("Required Level To Learn", 45, "Required Level");
            // Execute and BuildDescription both raise this to at least 0.2 s.
            _tick = Cfg<float>("Seconds Between Hits", 1f, "How often enemies inside take damage (damage per hit scales so the per-second damage stays the same).");
            _follow = Cfg<bool>("Follows Caster", false, "false: the blizzard stays where you cast it. true: it moves with you.");
            _density = Cfg<float>("Snow Density Multiplier", 1.5f, "How much snow falls inside the storm (1 = the Mountains snowstorm's normal amount).");
            _weather = Cfg<bool>("Storm Weather While Inside", true, "While you stand inside your blizzard, the weather turns into a full snowstorm for you: dark sky, thick fog, howling wind. It clears when you leave or the spell ends.");
            _burstEvery = Cfg<float>("Frost Burst Interval (s)", 0.2f, "How often a frost burst goes off somewhere inside the storm (lower = more).");
            SetAnimation(ZallaRex.AnimationHelpers.CastAnimations.CastAnim.MageSummon, 0.6f);
        }

        public override Color SkillColor => new Color(0.6f, 0.85f, 1f);
        public override CostType _costType => CostType.Eitr;

        public override void Execute(Func<bool> stopCondition)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Config values get floors before they are passed on: tick 0.2 s, density 0.1, burst
            // interval 0.05 s.
            BlizzardController.Begin(player, ZallarexUtils.CalculateSkillValue(this), ZallarexUtils.CalculateSkillDuration(this), ZallarexUtils.CalculateSkillAoe(this), Mathf.Max(0.2f, _tick.Value), _follow.Value, Mathf.Max(0.1f, _density.Value), _weather.Value, Mathf.Max(0.05f, _burstEvery.Value));
            // The cooldown starts right after the storm begins.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this), false);
        }

        public override bool CanExecute() => Player.m_localPlayer != null;

        public override string GetSpecialTags() => "<color=#7ec8ff>Frost Damage, Area, Damage Over Time, Slow</color>";

        public override string BuildDescription()
        {
            var sb = new StringBuilder(); var next = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Frost Damage Per Second", l => ZallarexUtils.CalculateSkillValue(this, l), "");
            AppendStat(sb, next, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            // Per-second damage times duration. For example, 27 per second for 8 s gives 216 per
            // enemy.
            AppendStat(sb, next, "Total Damage (per enemy)", l => ZallarexUtils.CalculateSkillValue(this, l) * ZallarexUtils.CalculateSkillDuration(this, l), "");
            AppendStat(sb, next, "Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            float tick = Mathf.Max(0.2f, _tick.Value);
            // Per-hit damage is damage per second times the clamped interval. With a 1 s tick it
            // equals the per-second value; at the 0.2 s floor it is one fifth of it.
            AppendPowerCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel) * tick, "Per Tick", tick);
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, next, "Eitr Cost", l => ZallarexUtils.CalculateSkillManacost(this, l), "");
            return FinishDescription(sb, next);
        }
    }
}
