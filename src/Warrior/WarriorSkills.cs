/*
 * Spawns effect prefabs as local, render-only clones and retunes their particle systems, lights
 * and materials through reflection, then defines two stamina-cost warrior buffs and the Harmony
 * patches that enforce their effects. VisualFx finds the particle types once, through LookUp, and
 * each particle helper calls it first; if the types are not found, the particle steps are skipped
 * and the plain Unity parts still run. Iron Skin and Berserk each read their per-level numbers
 * from config, add a status effect to the local player when executed, and start a cooldown.
 * BuffPatches checks for those status effects to block stagger, and it raises the animator speed
 * while the local player attacks.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using Object = UnityEngine.Object;
using UnityEngine;

namespace ZallaRex.Warrior
{
    /// <summary>
    /// Render-only spawning of effect prefabs and reflection-based tuning of their particle
    /// systems (color, scale, emission, playback).
    /// </summary>
    internal static class VisualFx
    {
        /// <summary>
        /// Particle types resolved by name at runtime; these stay null if no loaded assembly
        /// defines them.
        /// </summary>
        private static Type _psType;
        private static Type _gradType;
        /// <summary>
        /// Set on the first LookUp call, so a failed search is not repeated.
        /// </summary>
        private static bool _psLookedUp;

        /// <summary>
        /// Instantiate an effect prefab render-only: network view init is suppressed during
        /// instantiation, every MonoBehaviour except ZSFX (the prefab's sound) is removed, and
        /// colliders are disabled.
        /// </summary>
        public static GameObject SpawnVisual(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            if (prefab == null) return null;
            // Raising the flag before Instantiate keeps the clone's network views from
            // initialising; the finally clears it even if Instantiate throws, so later spawns are
            // unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject clone;
            try { clone = Object.Instantiate(prefab, pos, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            // The include-inactive search also strips scripts on disabled children, so nothing on
            // the clone can run game logic once it is enabled.
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && !(mb is ZSFX)) Object.Destroy(mb);
            foreach (Collider col in clone.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            return clone;
        }

        /// <summary>
        /// Walks every loaded assembly and keeps the first match for each type; the nested
        /// MinMaxGradient is named with '+', as reflection requires.
        /// </summary>
        private static void LookUp()
        {
            if (_psLookedUp) return;
            _psLookedUp = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (_psType == null) _psType = asm.GetType("UnityEngine.ParticleSystem");
                if (_gradType == null) _gradType = asm.GetType("UnityEngine.ParticleSystem+MinMaxGradient");
            }
        }

        /// <summary>Recolor: start color random between a and b per particle; an enabled
        /// color-over-lifetime keeps its alpha keys with white color keys; _TintColor,
        /// _EmissionColor and light colors take the mid color.</summary>
        public static void Recolor(GameObject root, Color a, Color b)
        {
            if (root == null) return;
            LookUp();
            if (_psType != null && _gradType != null)
            {
                // Each particle system is handled in its own try blocks, so one that fails to
                // update does not stop the rest.
                PropertyInfo mainProp = _psType.GetProperty("main");
                PropertyInfo colorProp = _psType.GetProperty("colorOverLifetime");
                foreach (Component ps in root.GetComponentsInChildren(_psType, true))
                {
                    try
                    {
                        object main = mainProp.GetValue(ps, null);
                        // Building MinMaxGradient from two colors makes each particle's start
                        // color random between a and b.
                        object grad = Activator.CreateInstance(_gradType, a, b);
                        main.GetType().GetProperty("startColor").SetValue(main, grad, null);
                    }
                    catch { }
                    try
                    {
                        object col = colorProp.GetValue(ps, null);
                        Type colType = col.GetType();
                        // Only an enabled color-over-lifetime curve is replaced: its color keys
                        // become white and its alpha keys are kept, so the fade-out survives while
                        // the start color shows through.
                        if ((bool)colType.GetProperty("enabled").GetValue(col, null))
                        {
                            object g = colType.GetProperty("color").GetValue(col, null);
                            Gradient g0 = (Gradient)_gradType.GetProperty("gradient").GetValue(g, null);
                            if (g0 != null)
                            {
                                Gradient w = new Gradient();
                                w.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, g0.alphaKeys);
                                colType.GetProperty("color").SetValue(col, Activator.CreateInstance(_gradType, w), null);
                            }
                        }
                    }
                    catch { }
                }
            }
            // The halfway color between a and b; with a red (1,0,0) and b blue (0,0,1) it is
            // (0.5,0,0.5).
            Color mid = Color.Lerp(a, b, 0.5f);
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_TintColor"))
                    {
                        Color old = m.GetColor("_TintColor");
                        // Only the RGB of _TintColor is replaced and the old alpha is kept, so the
                        // material's transparency is unchanged.
                        m.SetColor("_TintColor", new Color(mid.r, mid.g, mid.b, old.a));
                    }
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", mid * 0.8f);
                }
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true)) l.color = mid;
        }

        /// <summary>Switch the particle systems to hierarchy scaling, then scale the object and
        /// the range of its lights by the factor.</summary>
        public static void ScaleParticles(GameObject go, float factor)
        {
            // A zero or negative factor would collapse or mirror the transform, so such a call
            // changes nothing.
            if (go == null || factor <= 0f) return;
            LookUp();
            if (_psType != null)
            {
                PropertyInfo mainProp = _psType.GetProperty("main");
                foreach (Component ps in go.GetComponentsInChildren(_psType, true))
                {
                    try
                    {
                        object main = mainProp.GetValue(ps, null);
                        PropertyInfo sm = main.GetType().GetProperty("scalingMode");
                        // With hierarchy scaling the particles follow the transform scale set just
                        // below; without it, the localScale change would leave their size
                        // unchanged.
                        sm.SetValue(main, Enum.ToObject(sm.PropertyType, 0 /* ScalingMode.Hierarchy */), null);
                    }
                    catch { }
                }
            }
            go.transform.localScale *= factor;
            // Light range is scaled by the same factor, so the lit area grows with the effect.
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.range *= factor;
        }

        /// <summary>Switch every particle system in the hierarchy to Hierarchy scaling so the
        /// transform's scale decides particle size.</summary>
        public static void SetHierarchyScaling(GameObject go)
        {
            if (go == null) return;
            LookUp();
            if (_psType == null) return;
            PropertyInfo mainProp = _psType.GetProperty("main");
            foreach (Component ps in go.GetComponentsInChildren(_psType, true))
            {
                try
                {
                    object main = mainProp.GetValue(ps, null);
                    PropertyInfo sm = main.GetType().GetProperty("scalingMode");
                    sm.SetValue(main, Enum.ToObject(sm.PropertyType, 0 /* ScalingMode.Hierarchy */), null);
                }
                catch { }
            }
        }

        /// <summary>Switch every particle system in the hierarchy to world simulation space, so
        /// particles stay where they were emitted.</summary>
        public static void SetWorldSpace(GameObject go)
        {
            if (go == null) return;
            LookUp();
            if (_psType == null) return;
            PropertyInfo mainProp = _psType.GetProperty("main");
            foreach (Component ps in go.GetComponentsInChildren(_psType, true))
            {
                try
                {
                    object main = mainProp.GetValue(ps, null);
                    PropertyInfo sp = main.GetType().GetProperty("simulationSpace");
                    sp.SetValue(main, Enum.ToObject(sp.PropertyType, 1 /* ParticleSystemSimulationSpace.World */), null);
                }
                catch { }
            }
        }

        /// <summary>Multiply emission rate and particle capacity by the factor. Does not play
        /// the systems.</summary>
        public static void MultiplyEmission(GameObject go, float factor)
        {
            // A factor of 1 would change nothing, so the call returns before any reflection work.
            if (go == null || factor <= 0f || Mathf.Approximately(factor, 1f)) return;
            LookUp();
            if (_psType == null) return;
            PropertyInfo emProp = _psType.GetProperty("emission");
            PropertyInfo mainProp = _psType.GetProperty("main");
            foreach (Component ps in go.GetComponentsInChildren(_psType, true))
            {
                try
                {
                    object em = emProp.GetValue(ps, null);
                    PropertyInfo rate = em.GetType().GetProperty("rateOverTimeMultiplier");
                    // Scales the current multiplier instead of setting it, so two calls compound:
                    // 2 and then 1.5 give 3 times the original rate.
                    rate.SetValue(em, (float)rate.GetValue(em, null) * factor, null);
                }
                catch { }
                try
                {
                    object main = mainProp.GetValue(ps, null);
                    PropertyInfo mp = main.GetType().GetProperty("maxParticles");
                    // The capacity is rounded up and capped at 100000; 7 particles with a factor
                    // of 1.5 gives 10.5, which rounds up to 11.
                    mp.SetValue(main, Mathf.Min(100000, Mathf.CeilToInt((int)mp.GetValue(main, null) * factor)), null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Turns emission on for each particle system and plays it with the non-recursive
        /// Play(false). The search already visits every child, so each system is started once.
        /// </summary>
        public static void PlayAll(GameObject go)
        {
            if (go == null) return;
            LookUp();
            if (_psType == null) return;
            PropertyInfo emProp = _psType.GetProperty("emission");
            // Looks up the Play(bool) overload; if it is missing, emission is still enabled but
            // nothing is played.
            MethodInfo playM = _psType.GetMethod("Play", new[] { typeof(bool) });
            foreach (Component ps in go.GetComponentsInChildren(_psType, true))
            {
                try
                {
                    object em = emProp.GetValue(ps, null);
                    em.GetType().GetProperty("enabled").SetValue(em, true, null);
                    playM?.Invoke(ps, new object[] { false });
                }
                catch { }
            }
        }

        /// <summary>Closest point on a collider: primitives and convex meshes ask the collider
        /// itself, every other collider falls back to its bounds.</summary>
        public static Vector3 SafeClosestPoint(Collider col, Vector3 to)
        {
            // Collider.ClosestPoint supports only these primitive shapes and convex meshes, so
            // each of them is queried directly.
            if (col is BoxCollider || col is SphereCollider || col is CapsuleCollider
                || (col is MeshCollider mc0 && mc0.convex))
                return col.ClosestPoint(to);
            // Any other collider falls back to its axis-aligned bounds, which gives a point on the
            // box that encloses it.
            return col.bounds.ClosestPoint(to);
        }

        /// <summary>Scale a clone so the larger horizontal half-extent of its renderers matches
        /// the radius.</summary>
        public static void ScaleToRadius(GameObject go, float radius)
        {
            // Every renderer, including inactive ones, is merged into a single bounds.
            bool any = false;
            Bounds b = default;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // Only the horizontal extents count; with extents x=2 and z=1.5, half is 2, and a
            // radius of 5 scales the clone by 2.5.
            float half = any ? Mathf.Max(b.extents.x, b.extents.z) : 0f;
            // A half-extent of 0.1 or less, including the case of no renderers, leaves the scale
            // unchanged.
            if (half > 0.1f) go.transform.localScale *= radius / half;
        }
    }

    /// <summary>Iron Skin: for a while, damage taken is reduced and staggering is blocked.</summary>
    public sealed class Warrior_IronSkin : WarriorSkill
    {
        /// <summary>
        /// 'new' hides the base class's InternalName, so this key names Iron Skin and is passed to
        /// the base constructor.
        /// </summary>
        public new const string InternalName = "Warrior_IronSkin";

        /// <summary>
        /// The constructor binds each min and max level stat to a config entry. The defaults make
        /// stamina cost and cooldown fall, and damage reduction and duration rise, toward the max
        /// level.
        /// </summary>
        public Warrior_IronSkin() : base(InternalName, "Iron Skin", "Brace yourself and harden your body. For a short time you take less damage and can't be staggered.")
        {
            _definition.MinLvlValue = Cfg<float>("MIN Lvl Damage Reduction (Percentage)", 20f, "Damage taken reduced by % (Min Lvl)");
            _definition.MaxLvlValue = Cfg<float>("MAX Lvl Damage Reduction (Percentage)", 40f, "Damage taken reduced by % (Max Lvl)");
            _definition.MinLvlDuration = Cfg<float>("MIN Lvl Duration", 8f, "Duration (Min Lvl)");
            _definition.MaxLvlDuration = Cfg<float>("MAX Lvl Duration", 15f, "Duration (Max Lvl)");
            _definition.MinLvlManacost = Cfg<float>("MIN Lvl Stamina Cost", 30f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg<float>("MAX Lvl Stamina Cost", 20f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg<float>("MIN Lvl Cooldown", 60f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg<float>("MAX Lvl Cooldown", 40f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg<int>("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg<int>("Required Level To Learn", 7, "Required Level");
            SetAnimation(ZallaRex.AnimationHelpers.CastAnimations.CastAnim.MageSummon, 0.5f);
        }

        /// <summary>
        /// stopCondition is not used, and the buff is applied at once.
        /// </summary>
        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The reduction is rounded to a whole percent before it is passed as the status
            // effect's value, so 27.6 becomes 28.
            int percent = Mathf.RoundToInt(ZallarexUtils.CalculateSkillValue(this, -1));
            float duration = ZallarexUtils.CalculateSkillDuration(this, -1);
            // Both the percent and the duration are passed into AddStatusEffect, so the effect
            // carries the values that were current when it was cast.
            player.GetSEMan().AddStatusEffect(SE_ZallaRex_IronSkin.Hash, true, percent, duration);
            Fx.Play(player.transform.position, "vfx_HitSparks", "sfx_metal_blocked");
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        /// <summary>
        /// Returns true in every case, so the skill can always be used once the base cooldown and
        /// cost checks allow it.
        /// </summary>
        public override bool CanExecute()
        {
            return true;
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Buff, Damage Reduction, Stagger Immunity</color>";
        }

        /// <summary>
        /// This skill costs stamina, not mana, so the Manacost definitions above hold stamina
        /// amounts.
        /// </summary>
        public override CostType _costType { get { return CostType.Stamina; } }

        /// <summary>
        /// Each AppendStat gets a level-to-value function, so every stat can be shown at any level
        /// from the same formulas that Execute uses.
        /// </summary>
        public override string BuildDescription()
        {
            StringBuilder left = new StringBuilder();
            StringBuilder right = new StringBuilder();
            left.AppendLine(Localization.instance.Localize(Description));
            left.AppendLine();
            AppendStat(left, right, "Damage Reduction", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(left, right, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(left, right, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            AppendStat(left, right, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");
            return FinishDescription(left, right);
        }
    }

    /// <summary>Berserk: for a while, attacks are faster and staggering is blocked, but more
    /// damage is taken.</summary>
    public sealed class Warrior_Berserk : WarriorSkill
    {
        /// <summary>
        /// Hides the base InternalName so that this subclass uses its own key.
        /// </summary>
        public new const string InternalName = "Warrior_Berserk";

        /// <summary>
        /// The extra damage taken is kept in its own config pair, because the base definition has
        /// slots only for one main value.
        /// </summary>
        private readonly ConfigEntry<float> _minTaken;
        private readonly ConfigEntry<float> _maxTaken;

        /// <summary>
        /// The defaults make attack speed and duration rise, and extra damage taken, stamina cost
        /// and cooldown fall, as the level goes up.
        /// </summary>
        public Warrior_Berserk() : base(InternalName, "Berserk", "Fly into a rage. Your attacks are much faster and nothing can stagger you, but you take more damage while it lasts.")
        {
            _definition.MinLvlValue = Cfg<float>("MIN Lvl Attack Speed (Percentage)", 15f, "Attack speed bonus % (Min Lvl)");
            _definition.MaxLvlValue = Cfg<float>("MAX Lvl Attack Speed (Percentage)", 35f, "Attack speed bonus % (Max Lvl)");
            _minTaken = Cfg<float>("MIN Lvl Extra Damage Taken (Percentage)", 30f, "Extra damage taken % while Berserk (Min Lvl)");
            _maxTaken = Cfg<float>("MAX Lvl Extra Damage Taken (Percentage)", 20f, "Extra damage taken % while Berserk (Max Lvl)");
            _definition.MinLvlDuration = Cfg<float>("MIN Lvl Duration", 10f, "Duration (Min Lvl)");
            _definition.MaxLvlDuration = Cfg<float>("MAX Lvl Duration", 15f, "Duration (Max Lvl)");
            _definition.MinLvlManacost = Cfg<float>("MIN Lvl Stamina Cost", 25f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg<float>("MAX Lvl Stamina Cost", 15f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg<float>("MIN Lvl Cooldown", 60f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg<float>("MAX Lvl Cooldown", 40f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg<int>("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg<int>("Required Level To Learn", 9, "Required Level");
            SetAnimation(ZallaRex.AnimationHelpers.CastAnimations.CastAnim.MageSlam, 0.6f);
        }

        /// <summary>
        /// Maps level 1 to _minTaken and the configured max level to _maxTaken, with linear steps
        /// in between. With 30, 20 and a max level of 10, level 5 gives 30 - 10 * 4/9 ≈ 25.6.
        /// </summary>
        private float TakenAt(int level)
        {
            // The max level is kept at 2 or more, so the InverseLerp range from 1 to maxLevel is
            // never empty.
            int maxLevel = Mathf.Max(2, _definition.MaxLevel.Value);
            // InverseLerp clamps to the 0–1 range, so levels outside 1..maxLevel give the end
            // values.
            return Mathf.Lerp(_minTaken.Value, _maxTaken.Value, Mathf.InverseLerp(1f, maxLevel, level));
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            float attackSpeed = ZallarexUtils.CalculateSkillValue(this, -1);
            float duration = ZallarexUtils.CalculateSkillDuration(this, -1);
            // Attack speed and extra damage taken are packed into the single value slot of the
            // status effect. AttackSpeedPatch later reads the speed back as AttackSpeedPercent.
            player.GetSEMan().AddStatusEffect(SE_ZallaRex_Berserk.Hash, true, SE_ZallaRex_Berserk.Pack(attackSpeed, TakenAt(Level)), duration);
            Fx.Play(player.transform.position, "fx_GP_Activation", "sfx_goblinbrute_alerted");
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        public override bool CanExecute()
        {
            return true;
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Buff, Attack Speed, Stagger Immunity, Increases Damage Taken</color>";
        }

        /// <summary>
        /// Like Iron Skin, Berserk is paid for with stamina.
        /// </summary>
        public override CostType _costType { get { return CostType.Stamina; } }

        public override string BuildDescription()
        {
            StringBuilder left = new StringBuilder();
            StringBuilder right = new StringBuilder();
            left.AppendLine(Localization.instance.Localize(Description));
            left.AppendLine();
            AppendStat(left, right, "Attack Speed", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            // Extra damage taken uses TakenAt, because it is not part of the shared skill
            // calculations.
            AppendStat(left, right, "Extra Damage Taken", l => TakenAt(l), "%");
            AppendStat(left, right, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(left, right, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            AppendStat(left, right, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");
            return FinishDescription(left, right);
        }
    }

    /// <summary>Stagger immunity for Iron Skin and Berserk (client-side, the effects live on
    /// the local player).</summary>
    internal static class BuffPatches
    {
        /// <summary>
        /// A character is stagger-immune while it holds either buff; a null character or one
        /// without a status effect manager is not immune.
        /// </summary>
        private static bool StaggerImmune(Character c)
        {
            SEMan seman = c != null ? c.GetSEMan() : null;
            return seman != null && (seman.HaveStatusEffect(SE_ZallaRex_IronSkin.Hash) || seman.HaveStatusEffect(SE_ZallaRex_Berserk.Hash));
        }

        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        private static class StaggerPatch
        {
            /// <summary>
            /// Returning false makes Harmony skip the original RPC_Stagger, so the stagger never
            /// lands on an immune character.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return !StaggerImmune(__instance);
            }
        }

        // Attack speed bonus (Berserk plus the conquest blessing) is applied to the local
        // player's animator speed while attacking. The last written speed is remembered so the
        // bonus is not multiplied again on every update.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class AttackSpeedPatch
        {
            /// <summary>
            /// Field accessors for private CharacterAnimEvent fields, resolved once by name.
            /// </summary>
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> CharRef =
                AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Behaviour> AnimRef =
                AccessTools.FieldRefAccess<CharacterAnimEvent, Behaviour>("m_animator");
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseRef =
                AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");
            // Cached reflection for the animator's speed property.
            private static PropertyInfo _speedProp;
            /// <summary>
            /// -1 means the speed has not been set by this patch since the last reset, so the next
            /// attack update applies the bonus fresh.
            /// </summary>
            private static float _lastSet = -1f;
            private static float GetSpeed(Behaviour anim) { return (float)_speedProp.GetValue(anim, null); }
            private static void SetSpeed(Behaviour anim, float v) { _speedProp.SetValue(anim, v, null); }

            private static void Postfix(CharacterAnimEvent __instance)
            {
                Character me = CharRef(__instance);
                // Only the local player's animator is changed; other characters pass through
                // untouched.
                if (me == null || me != Player.m_localPlayer) return;
                // While the hit-pause timer runs, the animator speed is left to the game.
                if (PauseRef(__instance) > 0f) return;
                SE_ZallaRex_Berserk berserk = me.GetSEMan()?.GetStatusEffect(SE_ZallaRex_Berserk.Hash) as SE_ZallaRex_Berserk;
                Behaviour anim = AnimRef(__instance);
                if (anim != null && _speedProp == null) _speedProp = anim.GetType().GetProperty("speed");
                if (_speedProp == null) return;

                // The two sources add up: a Berserk bonus of 20% plus a conquest bonus of 10%
                // gives 30%.
                float bonus = (berserk != null ? berserk.AttackSpeedPercent : 0f) + (PalBlessings.MyConquest()?.SpeedPercent ?? 0);
                // Outside an attack, or with no bonus, the stored speed is cleared, so the next
                // attack starts again from whatever speed the game has set.
                if (anim == null || !me.InAttack() || bonus <= 0f)
                {
                    _lastSet = -1f;
                    return;
                }

                // Skip while the animator still runs at the speed this patch set, so the bonus
                // does not compound every update.
                float current = GetSpeed(anim);
                // A 0.0005 tolerance absorbs float rounding between the value written and the
                // value read back.
                if (_lastSet > 0f && Mathf.Abs(current - _lastSet) < 0.0005f) return;

                // A base speed of 1.0 with a 30% bonus gives 1.3. If the game later resets the
                // speed to 1.0, that no longer matches, so the bonus is applied again.
                _lastSet = current * (1f + bonus / 100f);
                SetSpeed(anim, _lastSet);
            }
        }

    }
}
