/*
 * Implements the Warrior class: a bleed mechanic plus the base class and three active skills
 * (Battle Cry, Second Wind, Charge). BleedController hooks the game through three Harmony patches.
 * A Damage prefix records a bleed stack when the local player hits an enemy while Rend is active.
 * A postfix on the player's food update drives a shared timer that damages every bleeding
 * character. A death postfix passes a dead target's stacks to nearby enemies. WarriorSkill binds
 * each skill's settings under the skill's internal name, forcing learn levels from one table, and
 * builds tooltips from per-level stat functions. The skills read those settings through
 * ZallarexUtils when cast or described.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.AnimationHelpers;
using UnityEngine;

namespace ZallaRex.Warrior
{
    // Bleed: while Rend is active, each enemy hit by the local player adds a stack that deals a share of the hit
    // per tick. Up to N stacks; a new stack replaces the one closest to expiring. Only the hitter ticks; damage is
    // applied via Character.Damage with DealingBleed set so it doesn't recurse.
    internal static class BleedController
    {
        /// <summary>
        /// True only inside the try block in Tick that wraps a tick's c.Damage call, so code
        /// outside this class can tell a bleed tick from an ordinary hit.
        /// </summary>
        internal static bool DealingBleed { get { return _dealingBleed; } }
        /// <summary>
        /// Takes effect on later AddStack calls only. A lowered cap does not trim lists that
        /// already exist, because AddStack removes one stack and adds one, so a list over the cap
        /// keeps its size.
        /// </summary>
        public static void Configure(int maxStacks, float duration) { _maxStacks = maxStacks; _duration = duration; }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class TickPatch
        {
            /// <summary>
            /// UpdateFood supplies the frame's dt, so it serves as the clock for the bleed timer.
            /// </summary>
            private static void Postfix(Player __instance, float dt)
            {
                // Other players' instances are ignored, so bleed ticks run on the local client
                // only.
                if (__instance != Player.m_localPlayer) { return; }
                Tick(__instance, dt);
            }
        }

        // Apply Rend's percentage of the hit damage as extra damage over time
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class ApplyBleedPatch
        {
            /// <summary>
            /// As a prefix it runs before Damage processes the hit, so the total read below is the
            /// hit's damage as passed in, before the target's own reductions.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                // Ticks deal bleed damage themselves and call Damage. Don't recurse or double-stack.
                if (_dealingBleed) { return; }
                // A null hit would throw at GetAttacker and GetTotalDamage below.
                if (hit == null) { return; }

                Player player = Player.m_localPlayer;
                if (player == null) { return; }
                // The local player never bleeds from their own hits.
                if (__instance == player) { return; }
                if (__instance.IsDead()) { return; }
                // Only hits credited to the local player build stacks. Bleed ticks also carry the
                // player as attacker, which is why the _dealingBleed guard above has to come
                // first.
                if (hit.GetAttacker() != player) { return; }

                // Rend is looked up on the local player's status effects by hash. Its Percent sets
                // how much of each hit becomes bleed.
                SE_ZallaRex_Rend rend = player.GetSEMan()?.GetStatusEffect(SE_ZallaRex_Rend.Hash) as SE_ZallaRex_Rend;
                if (rend == null || rend.Percent <= 0f) { return; }

                // Only enemies. Hitting allies/neutrals shouldn't apply a bleed.
                if (!BaseAI.IsEnemy(player, __instance)) { return; }

                // Zero-damage hits add nothing, so they cannot push out a real stack when the
                // target is at the cap.
                float totalDmg = hit.GetTotalDamage();
                if (totalDmg <= 0f) { return; }

                // Example: a 50-damage hit with Rend at 20% adds a stack worth 10 per tick.
                // Passing -1 gives it the configured full duration.
                AddStack(__instance, totalDmg * rend.Percent / 100f, -1f);
            }
        }

        // A bleeding enemy that dies hands its stacks on now: by the next tick its body is gone
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class DeathPatch
        {
            private static void Postfix(Character __instance)
            {
                // Distance in meters. It must be positive for any spreading to happen.
                float spread = Mathf.Max(0f, Talents.Stat("bleedspread"));
                // Characters without stacks, or deaths while no local player exists, do nothing.
                if (!__instance.IsDead() || spread <= 0f || Player.m_localPlayer == null || !Bleeds.TryGetValue(__instance, out List<Stack> stacks)) { return; }
                // Tick is enumerating Bleeds while its Damage call runs, and removing a key now
                // would break that loop. The stacks are copied into Spreads and the target is
                // marked in Dead, and Tick handles both after its loop.
                if (_dealingBleed) { Spreads.Add(new KeyValuePair<Vector3, List<Stack>>(__instance.transform.position, new List<Stack>(stacks))); Dead.Add(__instance); return; } // killed by a tick: the tick hands them on
                // The entry is removed before spreading, so AddStack in Spread cannot find and
                // extend the corpse's own list.
                Bleeds.Remove(__instance);
                Spread(Player.m_localPlayer, __instance.transform.position, stacks, spread);
            }
        }

        /// <summary>
        /// Set only around a tick's Damage call and reset in a finally block.
        /// </summary>
        private static bool _dealingBleed = false;
        /// <summary>
        /// Maximum stacks per target. AddStack enforces it.
        /// </summary>
        private static int _maxStacks = 3;
        /// <summary>
        /// Lifetime given to fresh stacks. Tick subtracts 1 per tick, so this counts ticks rather
        /// than seconds once the tick interval is shortened.
        /// </summary>
        private static float _duration = 10f;
        /// <summary>
        /// Countdown to the next tick. It starts at 0, so the first update with a bleeding target
        /// ticks at once.
        /// </summary>
        private static float _tick;

        // Remaining life is tracked per stack so the spread can carry its real time-left (not a fresh duration)
        private sealed class Stack
        {
            /// <summary>
            /// Damage added to each tick while the stack lives.
            /// </summary>
            public float DamagePerSecond;
            /// <summary>
            /// Remaining lifetime in tick units. The stack is removed on the tick it reaches 0 or
            /// less.
            /// </summary>
            public float TimeLeft;
        }
        /// <summary>
        /// One list of stacks per bleeding character. Tick removes an entry once the character is
        /// dead, destroyed or has no stacks left.
        /// </summary>
        private static readonly Dictionary<Character, List<Stack>> Bleeds = new Dictionary<Character, List<Stack>>();
        /// <summary>
        /// Scratch list reused each tick: characters to drop from Bleeds after the loop. DeathPatch
        /// also appends to it during a tick.
        /// </summary>
        private static readonly List<Character> Dead = new List<Character>();
        /// <summary>
        /// Scratch list reused each tick: corpse positions paired with copies of their stacks, to
        /// be spread after the loop.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, List<Stack>>> Spreads = new List<KeyValuePair<Vector3, List<Stack>>>();

        /// <summary>
        /// A timeLeft of zero or less means the full _duration. Spread passes a positive remaining
        /// life instead.
        /// </summary>
        private static void AddStack(Character target, float damagePerSecond, float timeLeft = -1f)
        {
            // Creates the list the first time a target bleeds.
            if (!Bleeds.TryGetValue(target, out List<Stack> stacks)) { Bleeds[target] = stacks = new List<Stack>(); }
            if (stacks.Count >= _maxStacks)
            {
                // Replace the soonest-to-expire stack rather than blindly FIFO
                Stack soonest = stacks[0];
                // The strict less-than keeps the earliest stack in the list when several tie.
                // Example with a cap of 3 and stacks at 4, 7 and 2 ticks left: the stack with 2 is
                // dropped.
                foreach (Stack s in stacks) { if (s.TimeLeft < soonest.TimeLeft) { soonest = s; } }
                // Exactly one stack is removed, so the list returns to the cap once the new stack
                // is added.
                stacks.Remove(soonest);
            }
            // Always a new Stack object, so targets that receive spread stacks count down
            // independently of the source list.
            stacks.Add(new Stack { DamagePerSecond = damagePerSecond, TimeLeft = timeLeft > 0f ? timeLeft : _duration });
        }

        // Roll remaining (unexpired) bleed stacks of a dead target onto nearby enemies, damage-free
        private static void Spread(Player p, Vector3 at, List<Stack> stacks, float radius)
        {
            // Scans every live character and keeps only hostile ones within range.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) { continue; }
                // The caster is never a spread target.
                if (c == p) { continue; }
                // This also skips the corpse that is the source of the spread.
                if (c.IsDead()) { continue; }
                if (!BaseAI.IsEnemy(p, c)) { continue; } // never spread onto allies / neutrals
                // The target's own radius is added, so a large creature whose edge reaches the
                // circle counts. Example: radius 5 and a target of radius 1 at 5.8 m qualifies.
                if (Vector3.Distance(c.transform.position, at) > radius + c.GetRadius()) { continue; }
                foreach (Stack s in stacks)
                {
                    // Copies may hold stacks that reached 0 on the tick that killed the source.
                    // Those are not carried over.
                    if (s.TimeLeft <= 0f) { continue; }
                    // The target's own cap applies. Spread stacks can push out its
                    // soonest-expiring stacks.
                    AddStack(c, s.DamagePerSecond, s.TimeLeft); // keeps each stack's remaining life
                }
                // Plays once per affected enemy, even if every stack was skipped.
                Fx.PlayFirst(c.GetCenterPoint(), new[] { "vfx_BloodHit", "vfx_blood_hit" });
            }
        }

        // One drain per tick for all bleeding characters (inlined, no per-character coroutine)
        private static void Tick(Player p, float dt)
        {
            // The timer is frozen while nothing bleeds, so leftover time carries to the next
            // bleed.
            if (Bleeds.Count == 0) { return; }
            _tick -= dt;
            if (_tick > 0f) { return; }
            // The interval is reset rather than added, so any overshoot from a long frame is
            // dropped. Example: bleedtick 50 gives 1 / 1.5, about 0.67 s between ticks. Negative
            // stats are clamped to 0, which gives 1 s.
            _tick = 1f / (1f + Mathf.Max(0f, Talents.Stat("bleedtick")) / 100f);

            // Example: bleedlowhp 25 means damage ×1.25 against a target below half health.
            float lowHp = Mathf.Max(0f, Talents.Stat("bleedlowhp")) / 100f;   // bonus on targets under 50% HP
            float spread = Mathf.Max(0f, Talents.Stat("bleedspread"));        // meters; 0 = off

            // First pass: collect dead (and whether they end up with nothing left to drain)
            Dead.Clear(); Spreads.Clear();
            // Bleeds must not gain or lose keys inside this loop. Removals and spreads are
            // therefore deferred through Dead and Spreads.
            foreach (KeyValuePair<Character, List<Stack>> kvp in Bleeds)
            {
                Character c = kvp.Key;
                List<Stack> stacks = kvp.Value;
                // The Unity == null check also covers a destroyed character. Such a character
                // cannot spread, because its transform is no longer usable.
                if (c == null || c.IsDead())
                {
                    // Died mid-bleed: its remaining stacks can still jump to nearby enemies
                    if (c != null && spread > 0f && stacks.Count > 0) { Spreads.Add(new KeyValuePair<Vector3, List<Stack>>(c.transform.position, new List<Stack>(stacks))); }
                    // Dead characters are queued whether or not they spread, so their entries are
                    // dropped after the loop.
                    Dead.Add(c); continue;
                }

                float totalDps = 0f;
                // Walks backwards so RemoveAt does not skip the element after each removal.
                for (int i = stacks.Count - 1; i >= 0; i--)
                {
                    // Added before the expiry check, so a stack still deals damage on its last
                    // tick.
                    totalDps += stacks[i].DamagePerSecond;
                    stacks[i].TimeLeft -= 1f;
                    if (stacks[i].TimeLeft <= 0f) { stacks.RemoveAt(i); }
                }
                // A character whose stacks all expired is dropped after the loop, but it still
                // takes this tick's damage below.
                if (stacks.Count == 0) { Dead.Add(c); }
                // Skips the hit, for example when every stack was worth 0.
                if (totalDps <= 0f) { continue; }
                // The health check uses health before this tick's damage.
                if (lowHp > 0f && c.GetHealthPercentage() < 0.5f) { totalDps *= 1f + lowHp; } // execute: extra damage on targets under half HP

                // The tick is a fresh hit that pushes nothing, causes no stagger and cannot be
                // blocked or dodged. It is credited to the player so kill credit follows the
                // hitter.
                HitData hit = new HitData();
                hit.m_damage.m_damage = totalDps;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = Vector3.down;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.SetAttacker(p);
                // With the flag set, ApplyBleedPatch adds no stack for the tick's own damage and
                // DeathPatch defers a resulting death. finally clears the flag even if Damage
                // throws, because otherwise later real hits would never add stacks.
                try { _dealingBleed = true; c.Damage(hit); } finally { _dealingBleed = false; }
                Fx.PlayFirst(hit.m_point, new[] { "vfx_BloodHit", "vfx_blood_hit" }); // blood effect
            }
            // A character queued twice (killed by this tick and also out of stacks) is harmless,
            // because Dictionary.Remove returns false on a missing key. Spreads run only after
            // this, since AddStack may add new keys to Bleeds.
            foreach (Character d in Dead) { Bleeds.Remove(d); }

            // After iterating, hop the remaining stacks of any character that died onto nearby enemies
            foreach (KeyValuePair<Vector3, List<Stack>> sp in Spreads) { Spread(p, sp.Key, sp.Value, spread); }
        }
    }

    /// <summary>
    /// Shared base for warrior skills: config binding, animation setup, level-aware tooltip lines
    /// and the stamina-oriented defaults below.
    /// </summary>
    public abstract class WarriorSkill : ZallarexSkill
    {
        // Required Level To Learn for each warrior skill. The skill auto-unlocks at this level.
        private static readonly Dictionary<string, int> LearnLevels = new Dictionary<string, int>
        {
            { Warrior_BattleCry.InternalName, 1 },
            { Warrior_Charge.InternalName, 4 },
            { Warrior_SecondWind.InternalName, 8 },
            { "Warrior_IronSkin", 12 },
            { "Warrior_Berserk", 16 },
            { "Warrior_GroundSlam", 20 },
            { "Warrior_RallyingBanner", 24 },
            { "Warrior_Whirlwind", 28 },
            { "Warrior_RendingStrikes", 32 },
            { "Warrior_Leap", 36 },
            { "Warrior_ThunderousExecution", 42 },
            { "Warrior_Earthquake", 50 },
            { "Warrior_Toughness", 2 },
            { "Warrior_Endurance", 6 },
            { "Warrior_AxeMastery", 10 },
            { "Warrior_SwordMastery", 10 },
            { "Warrior_ClubMastery", 10 },
            { "Warrior_FistMastery", 10 },
            { "Warrior_BlockingMastery", 14 },
            { "Warrior_DodgeMastery", 18 },
            { "Warrior_Recovery", 22 },
            { "Warrior_Vitality", 30 },
            { "Warrior_Bloodlust", 38 }
        };

        /// <summary>
        /// Fills the shared definition that the base skill system reads. Video is set to an empty
        /// string.
        /// </summary>
        protected WarriorSkill(string internalName, string name, string description)
        {
            _definition._InternalName = internalName;
            _definition.Name = name;
            _definition.Description = description;
            _definition.Video = "";
        }

        /// <summary>
        /// Binds one setting under a section named after the skill. For the two listed keys, the
        /// code's default and description are replaced before binding.
        /// </summary>
        protected ConfigEntry<T> Cfg<T>(string key, T value, string description)
        {
            // The table overrides the default a subclass passes. Example: Charge passes 3 but
            // binds 4, and Second Wind passes 5 but binds 8. The int check makes the cast through
            // object valid, and names missing from the table keep their passed value.
            if (key == "Required Level To Learn" && value is int && LearnLevels.TryGetValue(_definition._InternalName, out int learnLevel)) { value = (T)(object)learnLevel; }
            if (key == "Required Level To Learn") { description = "Class level this ability unlocks at."; }
            if (key == "Max Level") { description = "Number of ranks. The ability reaches its top rank at the max class level."; }
            // ZallarexConfig.Warrior performs the actual binding and returns the entry that the
            // definition keeps.
            return ZallarexConfig.Warrior.Bind(_definition._InternalName, key, value, description);
        }

        /// <summary>
        /// The animation name is set only when CastAnimations has a mapping for anim, otherwise the
        /// previous name stays. The time is set in every case.
        /// </summary>
        protected void SetAnimation(CastAnimations.CastAnim anim, float time)
        {
            // The null check covers the case where the animation table is not available.
            if (CastAnimations.Names != null && CastAnimations.Names.TryGetValue(anim, out string name)) { _definition.Animation = name; }
            _definition.AnimationTime = time;
        }

        // Deep red for the Warrior class
        public override Color SkillColor { get { return new Color(0.85f, 0.25f, 0.15f); } }
        public override bool IsPassive { get { return false; } }
        public override bool CanRightClickCast { get { return true; } }

        /// <summary>
        /// Lets tooltips show level-1 numbers before the skill is learned, when Level is 0.
        /// </summary>
        protected int CurrentLevel { get { return Level > 0 ? Level : 1; } } // value at level 1 when not yet learned
        /// <summary>
        /// Small nonzero values keep two decimals and everything else keeps one. Example: 0.456
        /// prints as 0.46, 12.34 as 12.3, and 0 as 0.
        /// </summary>
        protected static string Fmt(float v) { if (Math.Abs(v) < 1f && v != 0f) { return Math.Round(v, 2).ToString(); } return Math.Round(v, 1).ToString(); }

        // One concrete damage example for a tooltip: pct% of the equipped weapon's base damage, plus your class attack-power share
        // of your Attack Power gear. Describe what affects a strike, show the numbers, and be honest that the shown
        // total is a floor (buffs/perks/traits raise it at runtime).
        protected void AppendWeaponCalc(System.Text.StringBuilder sb, float pct, string per = "Per Hit", string note = null)
        {
            // With no local player there is no weapon, so the defaults below apply and the attack
            // power share is 0.
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            // With no weapon the example uses 10 damage and the Unarmed skill for the attack power
            // share.
            float weaponDmg = 10f; Skills.SkillType weaponSkill = Skills.SkillType.Unarmed;
            // If reading the weapon's damage throws, 0 is shown instead of failing the whole
            // tooltip. The weapon's skill type is still used for the share.
            if (weapon != null) { try { weaponDmg = Mathf.Max(0f, weapon.GetDamage().GetTotalDamage()); } catch { weaponDmg = 0f; } weaponSkill = weapon.m_shared.m_skillType; }
            // Example: a 40-damage weapon at pct 150 gives 60 base.
            float baseHit = weaponDmg * pct / 100f;
            float attackPower = AttackPower.Current();
            float share = player != null ? AttackPower.ShareFor(player, weaponSkill) : 0f;
            // Attack power scaled by the class's share for this weapon skill. Example: 80 attack
            // power at a 0.25 share adds 20.
            float apBonus = attackPower * share;
            sb.AppendLine($"Damage {per}: {Fmt(pct)}% of {Fmt(weaponDmg)} weapon = {Fmt(baseHit)} base + {Fmt(apBonus)} attack power = {Fmt(baseHit+apBonus)}");
            // The share prints as a percentage with at most one decimal, followed by the localized
            // weapon name or "fists".
            sb.AppendLine(string.Format("Attack Power Coefficient: {0:0.#}% of {1} ({2})", share * 100f, Fmt(attackPower), weapon != null ? Localization.instance.Localize(weapon.m_shared.m_name) : "fists"));
            sb.AppendLine("<color=#9a9a9a>" + (note != null ? note + ". " : "") + "Before buffs, crits and the enemy's armor.</color>");
        }

        /// <summary>
        /// calc maps a level to a value. The current line always goes to sb, and a next-level line
        /// with its change goes to next.
        /// </summary>
        protected void AppendStat(System.Text.StringBuilder sb, System.Text.StringBuilder next, string label, Func<int, float> calc, string unit = "")
        {
            float now = calc(CurrentLevel);
            sb.AppendLine($"{label}: {Fmt(now)}{unit}");
            // Shown only for a learned skill below its top rank, so unlearned or maxed skills get
            // no preview.
            if (Level > 0 && Level < MaxLevel)
            {
                float diff = calc(CurrentLevel + 1) - now;
                // Only positive changes need an explicit plus, since Fmt already prints the minus.
                // Example: cooldown 30 to 27 shows "(-3)".
                string d = diff > 0 ? "+" : "";
                next.AppendLine($"{label}: {Fmt(calc(CurrentLevel + 1))}{unit} <color=green>({d}{Fmt(diff)})</color>");
            }
        }

        /// <summary>
        /// The Next Level section is added only when at least one AppendStat wrote to next.
        /// </summary>
        protected string FinishDescription(System.Text.StringBuilder sb, System.Text.StringBuilder next)
        {
            if (next.Length > 0) { sb.AppendLine("\nNext Level:"); sb.Append(next); }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Self and party buff that raises damage dealt for a duration. Costs stamina.
    /// </summary>
    public sealed class Warrior_BattleCry : WarriorSkill
    {
        public const string InternalName = "Warrior_BattleCry";

        /// <summary>
        /// The bound radius is an int. The learn level stays 1, which matches the table.
        /// </summary>
        public Warrior_BattleCry() : base(InternalName, "Battle Cry", "Let out a war cry that steels you and nearby allies, increasing all damage dealt for a short time.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Damage Bonus (Percentage)", 10f, "Damage bonus % (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Damage Bonus (Percentage)", 30f, "Damage bonus % (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 30f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 15f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 60f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 30f, "Cooldown (Max Lvl)");
            _definition.MinLvlDuration = Cfg("MIN Lvl Duration", 10f, "Duration (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 20f, "Duration (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Radius", 10, "Ally radius in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Radius", 20, "Ally radius in meters (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 1, "Required Level");
            SetAnimation(CastAnimations.CastAnim.MageSlam, 0.8f);
        }

        /// <summary>
        /// Every value is computed with level argument -1 for the cast, whereas the tooltip passes
        /// explicit levels.
        /// </summary>
        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            // The status effect receives the bonus as a whole number. Example: 17.6 becomes 18.
            int damage = Mathf.RoundToInt(ZallarexUtils.CalculateSkillValue(this, -1));
            float duration = ZallarexUtils.CalculateSkillDuration(this, -1);
            float radius = ZallarexUtils.CalculateSkillAoe(this, -1);
            List<Player> allies = Party.MembersNear(p.transform.position, radius);
            // Makes sure the caster is buffed even when Party.MembersNear does not return them.
            if (!allies.Contains(p)) { allies.Add(p); }
            // Each ally receives the same rounded bonus and duration.
            foreach (Player ally in allies) { ally.GetSEMan().AddStatusEffect(SE_ZallaRex_BattleCry.Hash, true, damage, duration, -1); }
            Fx.Play(p.transform.position, new[] { "fx_GP_Activation" });
            // Cooldown starts only after the buffs are applied. The early return without a player
            // starts none.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        public override bool CanExecute()
        {
            // Cannot be cast while in water.
            return !ZallarexUtils.InWater();
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Buff, Affects Party Members Nearby, Damage Bonus</color>";
        }

        public override CostType _costType { get { return CostType.Stamina; } }

        /// <summary>
        /// Lines follow the order of the AppendStat calls. The stamina cost line carries no unit.
        /// </summary>
        public override string BuildDescription()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Text.StringBuilder next = new System.Text.StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Damage Bonus", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(sb, next, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(sb, next, "Ally Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            AppendStat(sb, next, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");
            return FinishDescription(sb, next);
        }
    }

    /// <summary>
    /// Instant stamina refill plus a regeneration effect over time. Costs nothing.
    /// </summary>
    public sealed class Warrior_SecondWind : WarriorSkill
    {
        public const string InternalName = "Warrior_SecondWind";

        /// <summary>
        /// Regen amount as a fraction of the instant percentage, read live on each use.
        /// </summary>
        private readonly ConfigEntry<float> _regenFraction;

        public Warrior_SecondWind() : base(InternalName, "Second Wind", "Push through exhaustion: instantly recover a large part of your Stamina, then keep regenerating more over the next few seconds.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Stamina Restored Instantly (Percentage)", 60f, "Stamina restored instantly, % of max (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Stamina Restored Instantly (Percentage)", 100f, "Stamina restored instantly, % of max (Max Lvl)");
            // Example: 0.6667 of a 60% instant restore gives 40% regenerated.
            _regenFraction = Cfg("Regen As Fraction Of Instant", 0.6667f, "Stamina regenerated over the duration, as a fraction of the instant amount (0.6667 = two-thirds).");
            _definition.MinLvlDuration = Cfg("MIN Lvl Regen Duration", 20f, "Regeneration duration in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Regen Duration", 20f, "Regeneration duration in seconds (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Cost", 0f, "Cost (Min Lvl, unused)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Cost", 0f, "Cost (Max Lvl, unused)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 90f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 40f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            // Binds as 8 because of the table in WarriorSkill.
            _definition.RequiredLevel = Cfg("Required Level To Learn", 5, "Required Level");
            SetAnimation(CastAnimations.CastAnim.MageSummon, 0.6f);
        }

        /// <summary>
        /// The same level argument reaches both factors, so the tooltip and the cast stay
        /// consistent.
        /// </summary>
        private float RegenPercent(int level) { return ZallarexUtils.CalculateSkillValue(this, level) * _regenFraction.Value; }

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            float instant = ZallarexUtils.CalculateSkillValue(this, -1);
            // Example: 150 max stamina at 60% adds 90 at once.
            p.AddStamina(p.GetMaxStamina() * instant / 100f);
            int regenParam = Mathf.RoundToInt(RegenPercent(-1));
            float duration = ZallarexUtils.CalculateSkillDuration(this, -1);
            // The regen effect is skipped when its rounded percentage is 0 or the duration is not
            // positive. The instant restore above still applies.
            if (regenParam > 0 && duration > 0f) { p.GetSEMan().AddStatusEffect(SE_ZallaRex_SecondWind.Hash, true, regenParam, duration, -1); }
            Fx.Play(p.transform.position, new[] { "vfx_Potion_stamina_medium", "sfx_Potion_stamina_medium" });
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        /// <summary>
        /// No restrictions: usable anywhere, including water.
        /// </summary>
        public override bool CanExecute()
        {
            return true;
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Instant, Stamina Restore, Stamina Regeneration</color>";
        }

        /// <summary>
        /// The cost settings above are bound but not charged, because the cost type is None.
        /// </summary>
        public override CostType _costType { get { return CostType.None; } }

        public override string BuildDescription()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Text.StringBuilder next = new System.Text.StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Stamina Restored Instantly", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(sb, next, "Stamina Regenerated", l => RegenPercent(l), "%");
            AppendStat(sb, next, "Regen Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            return FinishDescription(sb, next);
        }
    }

    /// <summary>
    /// Dash that damages, knocks back and staggers enemies in its path. The movement and hits
    /// happen in ChargeController.
    /// </summary>
    public sealed class Warrior_Charge : WarriorSkill
    {
        public const string InternalName = "Warrior_Charge";

        /// <summary>
        /// Passed to ChargeController on every cast, so changes apply to the next charge.
        /// </summary>
        private readonly ConfigEntry<bool> _staggerBosses;
        private readonly ConfigEntry<bool> _hitObjects;
        private readonly ConfigEntry<bool> _hitBuildings;
        private readonly ConfigEntry<float> _minSpeed;
        private readonly ConfigEntry<float> _maxSpeed;

        public Warrior_Charge() : base(InternalName, "Charge", "Rush forward, slamming into every enemy in your path. Enemies hit take damage based on your weapon, are knocked back and staggered.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Weapon Damage (Percentage)", 100f, "Damage as % of your current weapon's damage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Weapon Damage (Percentage)", 200f, "Damage as % of your current weapon's damage (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Charge Distance (m)", 15, "Charge distance in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Charge Distance (m)", 30, "Charge distance in meters (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 25f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 15f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 12f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 6f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            // Binds as 4 because of the table in WarriorSkill.
            _definition.RequiredLevel = Cfg("Required Level To Learn", 3, "Required Level");
            _staggerBosses = Cfg("Stagger Bosses", false, "Whether Charge can stagger bosses (they still take damage).");
            _hitObjects = Cfg("Hit Objects", true, "Charge also hits trees, logs, rocks, ore and bushes in your path (uses your weapon's chop/pickaxe damage).");
            _hitBuildings = Cfg("Hit Buildings", false, "Charge also damages built pieces (walls, doors, etc). Off so you don't wreck your base.");
            _minSpeed = Cfg("MIN Lvl Charge Speed", 40f, "Charge speed in meters per second (Min Lvl). Normal running is about 7.");
            _maxSpeed = Cfg("MAX Lvl Charge Speed", 50f, "Charge speed in meters per second (Max Lvl).");
            _definition.AnimationTime = 0f; // controller handles duration
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            // Distance comes from the AoE setting and damage from the value setting. Speed uses
            // Level directly, so an unlearned skill at 0 gets the minimum speed.
            ChargeController.Begin(p, ZallarexUtils.CalculateSkillAoe(this, -1), SpeedAt(Level), ZallarexUtils.CalculateSkillValue(this, -1), _staggerBosses.Value, _hitObjects.Value, _hitBuildings.Value);
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        public override bool CanExecute()
        {
            Player p = Player.m_localPlayer;
            // Blocked while any of the four movement controllers is running, in water, or
            // airborne, so two dashes cannot overlap.
            return p != null && !ChargeController.Active && !WhirlwindController.Active && !LeapController.Active && !EarthquakeController.Active && !ZallarexUtils.InWater() && p.IsOnGround();
        }

        // Max speed at max level and the minimum at level 1: map level 1..max onto the configured min..max.
        private float SpeedAt(int level)
        {
            // The floor of 2 keeps the InverseLerp range non-empty when Max Level is set to 1.
            int max = Mathf.Max(2, _definition.MaxLevel.Value);
            // Levels outside the range clamp. Example with a max of 10, level 5 and speeds 40 to
            // 50: t = 4/9, about 0.44, giving about 44.4 m/s.
            return Mathf.Lerp(_minSpeed.Value, _maxSpeed.Value, Mathf.InverseLerp(1f, max, level));
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Movement, Melee Damage, Knockback, Stagger</color>";
        }

        public override CostType _costType { get { return CostType.Stamina; } }

        public override string BuildDescription()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Text.StringBuilder next = new System.Text.StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Weapon Damage", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(sb, next, "Charge Distance", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            // The damage example uses the current level's percentage only, so it adds nothing to
            // the Next Level section.
            AppendWeaponCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel));
            AppendStat(sb, next, "Charge Speed", l => SpeedAt(l), " m/s");
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            AppendStat(sb, next, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");
            return FinishDescription(sb, next);
        }
    }

}
