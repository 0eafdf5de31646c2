using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using static ZallaRex.AnimationHelpers.CastAnimations;
using UnityEngine;
using System;
using System.Text;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Arcane Font: the Mage raises a rune and holds it, then lets it collapse into its
    /// own heart and burst outward. Everyone the burst reaches gains Arcane Flow.
    /// </summary>
    public sealed class Mage_ArcaneFont : MageSkill
    {
        public const string InternalName = "Mage_ArcaneFont";

        // The cast's shape, in seconds.
        internal const float Grow = 0.4f;     // the rune's flare-in
        internal const float Hold = 1f;       // it holds
        internal const float Collapse = 0.3f; // it drains into its own heart
        internal const float Burst = 0.35f;   // it lets go
        /// <summary>
        /// 0.4 + 1 + 0.3 = 1.7 s, the moment the rune has fully collapsed. Both the buff and the
        /// burst visual key off it.
        /// </summary>
        internal const float BurstAt = Grow + Hold + Collapse;

        public Mage_ArcaneFont() : base(InternalName,
            "Arcane Font",
            "Call up a font of raw Eitr. An arcane rune spreads across the ground around you, then collapses into its heart and bursts outward. You and every player it reaches gain Arcane Flow, restoring Eitr every second for a while.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Eitr Per Second", 5f, "Eitr Arcane Flow restores every second (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Eitr Per Second", 35f, "Eitr Arcane Flow restores every second (Max Lvl)");
            _definition.MinLvlDuration = Cfg("MIN Lvl Duration", 15f, "How long Arcane Flow lasts, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 15f, "How long Arcane Flow lasts, in seconds (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Radius (m)", 10, "How far the burst reaches (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Radius (m)", 20, "How far the burst reaches (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 40f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 25f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 180f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 180f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 26, "Required Level");

            // The Mage's own cast animation.
            SetAnimation(CastAnim.MageBuff, 0.5f, null);
        }

        // The rune glows its own colour so the player reads which ward went up.
        public override Color SkillColor => ArcaneFont.Arcane;

        public override bool CanExecute()
        {
            return Player.m_localPlayer != null;
        }

        public override void Execute(Func<bool> stopCondition)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            float aoe = ZallarexUtils.CalculateSkillAoe(this, -1);
            float perSecond = ZallarexUtils.CalculateSkillValue(this, -1);
            float duration = ZallarexUtils.CalculateSkillDuration(this, -1);

            // Everyone nearby sees the same font.
            ArcaneFont.Broadcast(player.transform.position, aoe);
            SpellSounds.Play("zallarex_font_slam", player.transform.position, 1f, 1f, 50f);

            Plugin.Instance.StartCoroutine(Spread(player, aoe, perSecond, duration));
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        private static IEnumerator Spread(Player player, float radius, float perSecond, float duration)
        {
            // The position is taken at cast, so the burst reaches players around that spot even if
            // the caster has moved.
            var center = player.transform.position;
            // Waits for the burst so the buff lands with it, not at cast time.
            yield return new WaitForSeconds(BurstAt);
            // Unity's null check also catches a caster destroyed during the wait.
            if (player == null) yield break;
            var targets = Party.MembersNear(center, radius);

            // The caster catches the flow whether or not they count as their own party
            if (!player.IsDead() && !targets.Contains(player)) targets.Add(player);

            // Eitr per second travels through the int itemLevel in tenths, and SetLevel divides it
            // by 10. So 5 becomes 50 and then 5.0, and 3.25 becomes 33 and then 3.3. The floor of
            // 1 keeps a tiny rate past SetLevel's positive check as 0.1 per second.
            int ticks = Mathf.Max(1, Mathf.RoundToInt(perSecond * 10f));
            foreach (var p in targets)
                if (p != null && !p.IsDead())
                    p.GetSEMan().AddStatusEffect(SE_ZallaRex_ArcaneFlow.Hash, true, ticks, duration);
        }

        // Descriptions

        public override string GetSpecialTags()
        {
            return $"<color=#b98cff>Area, Buff, Affects Party Members Nearby, Restores Eitr</color>";
        }

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var next = new StringBuilder();

            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();

            AppendStat(sb, next, "Eitr Per Second", l => ZallarexUtils.CalculateSkillValue(this, l), "");
            AppendStat(sb, next, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(sb, next, "Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            AppendStat(sb, next, "Eitr Cost", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");

            return FinishDescription(sb, next);
        }
    }

    /// <summary>Arcane Flow - restores Eitr for a while. Everyone caught by the burst gets it.</summary>
    public class SE_ZallaRex_ArcaneFlow : StatusEffect
    {
        public const string SEName = "ZallaRex_ArcaneFlow";

        public static readonly int Hash = SEName.GetStableHashCode();
        public float PerSecond;
        private float _carry; // Eitr banked until it is worth adding

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Undoes the tenths packing done in Spread.
            if (itemLevel > 0) PerSecond = itemLevel / 10f;
            if (skillLevel > 0f) m_ttl = skillLevel;

            m_tooltip = $"Restores {PerSecond:0.#} Eitr per second";
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Each client restores Eitr only for its own local player, so a flow on another
            // player's character adds nothing here.
            if (PerSecond <= 0f || !(m_character is Player player) || player != Player.m_localPlayer || player.IsDead())
                return;

            _carry += PerSecond * dt;
            // Eitr is banked and added in lumps of at least 0.5. At 5 per second and 60 frames a
            // second, that is about every 6 frames. The whole bank is added before the reset, so
            // no fraction is lost.
            if (_carry >= 0.5f)
            {
                player.AddEitr(_carry);
                _carry = 0f;
            }
        }

        public override string GetTooltipString() => m_tooltip;
    }

    /// <summary>
    /// The font's visuals: the rune decal, its light and the particle display, sent to every
    /// client so everyone in the radius sees the same shape from the same two floats.
    /// </summary>
    internal static class ArcaneFont
    {
        private const string Rpc = "ZallaRex_ArcaneFont";
        private const string Fallback = "pal_sigil.png";

        /// <summary>
        /// The rune's own textures, tried in order; the sigil when none of them is found.
        /// </summary>
        private static readonly string[] RuneFiles = { "arcane_font_rune.png", "UI.hud_symbol_mage.png" };
        internal static readonly Color Arcane = new Color(0.4f, 0.65f, 1f);
        private static bool _registered;

        private static string RuneFile(out bool own)
        {
            foreach (var name in RuneFiles)
                if (Paladin.PalVisuals.Texture(name) != null) { own = true; return name; }
            own = false;
            return Fallback;
        }

        internal static void Register()
        {
            // Registration waits until ZRoutedRpc exists and then happens once.
            if (_registered || ZRoutedRpc.instance == null) return;
            _registered = true;
            ZRoutedRpc.instance.Register<Vector3, float>(Rpc, (sender, pos, radius) => Spawn(pos, radius));
        }

        internal static void Broadcast(Vector3 pos, float radius)
        {
            Register();
            // Target 0L addresses everybody, this client included, so the caster's own font is
            // also drawn through the RPC handler. Without a routed RPC it is drawn only locally.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pos, radius);
            else Spawn(pos, radius);                                   // single player
        }

        /// <summary>
        /// How big the rune is over the cast: flare in, settle, breathe, collapse.
        /// </summary>
        private static float RuneScale(float t)
        {
            if (t < Mage_ArcaneFont.Grow)
            {
                // Fast out, then settled
                float u = t / Mage_ArcaneFont.Grow;
                // Cubic ease-out: halfway through the flare-in, at 0.2 s, the rune is already at
                // 0.875 of full size.
                return 1f - (1f - u) * (1f - u) * (1f - u);
            }
            if (t < Mage_ArcaneFont.Grow + Mage_ArcaneFont.Hold)
                return 1f + Mathf.Sin((t - Mage_ArcaneFont.Grow) * 6f) * 0.015f;
            float c = Mathf.Clamp01((t - Mage_ArcaneFont.Grow - Mage_ArcaneFont.Hold) / Mage_ArcaneFont.Collapse);
            // Shrinks as 1 - c², reaching 0 at BurstAt and staying there after.
            return 1f - c * c;
        }

        private static void Spawn(Vector3 pos, float radius)
        {
            // This runs inside the RPC handler. Any failure is caught and only logged when debug
            // logging is on.
            try
            {
                var go = new GameObject(Rpc);
                go.transform.position = pos;

                // The rune's own texture where there is one; the sigil otherwise
                bool own;
                string file = RuneFile(out own);
                // The rune's own textures are drawn near-white, while the fallback sigil takes the
                // arcane colour.
                Color tint = own ? new Color(0.85f, 0.92f, 1f) : Arcane;
                var mat = Paladin.PalVisuals.GlowMaterial(file, tint);
                var rGo = new GameObject("rune");
                rGo.transform.SetParent(go.transform, false);
                var rune = rGo.AddComponent<Paladin.GroundDecal>();
                rune.Tint = tint;
                rune.ScaleCurve = RuneScale;
                rune.FlashAmount = 1.2f;
                rune.PulseSpeed = 3f;
                rune.PulseDepth = 0.12f;
                rune.Build(radius, mat, 25f, 0.07f);

                // The ground glow: flares with the rune, drains as it empties
                var lGo = new GameObject("light");
                lGo.transform.SetParent(go.transform, false);
                lGo.transform.localPosition = Vector3.up * 1.2f;
                var light = Paladin.PalVisuals.AddLight(lGo, radius * 1.2f, 1.4f);
                if (light != null) light.color = Arcane;
                go.AddComponent<ArcaneFontFx>().Init(rune, light, radius);

                // The particle display is spawned hushed: its own sounds stay quiet.
                using (Fx.Hush())
                {
                    MageFx.PlayLocal(pos + Vector3.up, "vfx_Potion_eitr_minor", "vfx_HealthUpgrade",
                        "fx_GP_Activation");
                }
            }
            catch (Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning($"Arcane Font: {e.Message}");
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterPatch
        {
            private static void Postfix()
            {
                // Each game start brings a new ZRoutedRpc, so the flag is reset to register on
                // that instance.
                _registered = false;
                Register();
            }
        }
    }

    /// <summary>
    /// The font's own lifetime: flare in, settle, hold, collapse into the middle, burst.
    /// The burst expands a ring fast and lets go; the font destroys itself with it.
    /// </summary>
    internal sealed class ArcaneFontFx : MonoBehaviour
    {
        private Paladin.GroundDecal _rune;
        private Light _light;
        private Transform _ring;
        private Material _ringMat;
        private float _radius, _age;
        private bool _burst;

        internal void Init(Paladin.GroundDecal rune, Light light, float radius)
        {
            _rune = rune;
            _light = light;
            _radius = radius;
        }

        private void Update()
        {
            // Age counts from when this client spawned the font, not from the cast.
            _age += Time.deltaTime;
            float burstAt = Mage_ArcaneFont.BurstAt;
            const float burstLen = Mage_ArcaneFont.Burst;

            if (_age < burstAt)
            {
                // The light swells as the rune collapses
                float shrink = Mathf.Clamp01((_age - Mage_ArcaneFont.Grow - Mage_ArcaneFont.Hold)
                    / Mage_ArcaneFont.Collapse);
                // The shrink term is 0 until the collapse starts, so the light sits at 1.4 and
                // climbs to 3.9 as the rune empties.
                if (_light != null) _light.intensity = 1.4f + shrink * 2.5f;
                return;
            }

            // Runs once, on the first frame past BurstAt: hides the rune, builds the ring and
            // plays the burst effects.
            if (!_burst)
            {
                // The burst replaces the rune
                _burst = true;
                if (_rune != null) _rune.gameObject.SetActive(false);
                _ringMat = Paladin.PalVisuals.GlowMaterial("pal_ring.png", ArcaneFont.Arcane);
                var r = Paladin.PalVisuals.Quad("burst", _ringMat, transform);
                r.transform.localPosition = Vector3.up * 0.15f;
                // Turns the quad to lie flat, just above the ground.
                r.transform.localRotation = Quaternion.LookRotation(Vector3.down);
                _ring = r.transform;
                MageFx.PlayLocal(transform.position + Vector3.up * 0.5f,
                    "fx_GP_Activation", "vfx_HealthUpgrade");
            }

            float t = Mathf.Clamp01((_age - burstAt) / burstLen);
            float eased = 1f - (1f - t) * (1f - t);
            if (_ring != null)
                _ring.localScale = Vector3.one * Mathf.Max(0.5f, _radius * 2f * eased);
            if (_ringMat != null)
                Paladin.PalVisuals.SetColor(_ringMat, ArcaneFont.Arcane * (1.6f * (1f - t)));
            // Fades from 3.9, the collapse's peak, so the light does not jump at the burst.
            if (_light != null) _light.intensity = 3.9f * (1f - t);
            // The whole font, light and ring included, is destroyed 1.7 + 0.35 = 2.05 s after
            // spawning.
            if (_age >= burstAt + burstLen) Destroy(gameObject);
        }
    }
}
