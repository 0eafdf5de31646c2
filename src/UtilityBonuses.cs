/*
 * Applies the local player's riding, animal-handling, packmaster and sailing skill levels to the
 * game. Register records the unlock texts, creates the status icons and adds damage multipliers.
 * Patch installs Harmony hooks on game methods, and Tick runs the checks for mount, tamed animals,
 * cart, inventory and ship. Register and Patch both return early when ZallarexSkills.On is false.
 * State is held in static fields: timers, per-target caches, the inventory and factor last used
 * for weight scaling, and the _wave flag that is raised around Ship.UpdateWaterForce so the
 * WearNTear prefix can tell wave damage apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Live effects of the ride / animal-handling / packmaster / sailing skills (Legacy of the Einherjar).
    internal static class UtilityBonuses
    {
        /// <summary>
        /// Icon ids returned by SkillEffects in Register; they stay zero when skills are off and
        /// Register returns early.
        /// </summary>
        private static int TrustedIcon, PawIcon, SecondWindCd;
        private static int Transporter, StormIcon;
        /// <summary>
        /// _second drives once-per-second work, _repair counts toward the ship repair interval, and
        /// _crewSync counts toward the 5-second publish of the Sailing level.
        /// </summary>
        private static float _second, _repair, _crewSync;
        /// <summary>
        /// Unique player key marking Deep Pockets as already granted, so the extra row is added
        /// only once.
        /// </summary>
        private const string DeepKey = "zallarex_deeppockets";
        /// <summary>
        /// ZDO key carrying each player's Sailing level, written by SailTick and read by crewmates
        /// in SailForcePost.
        /// </summary>
        private const string KSail = "zallarex_sail";

        private static Player Me => Player.m_localPlayer;
        private static Skills.SkillType Ride => Skills.SkillType.Ride;
        private static Skills.SkillType Animals => UtilitySkills.AnimalHandling;
        private static Skills.SkillType Pack => UtilitySkills.Packmaster;
        private static Skills.SkillType Sail => UtilitySkills.Sailing;

        private static float L(Skills.SkillType t) => ZallarexSkills.Level(t);
        /// <summary>
        /// True only when skills are on, a local player exists, the skill type is set and the level
        /// reaches the threshold; at level 74.9, At(Ride, 75) is false.
        /// </summary>
        private static bool At(Skills.SkillType t, int level) => ZallarexSkills.On && Me != null && t != Skills.SkillType.None && L(t) >= level;
        /// <summary>
        /// False when there is no local player, so every range-gated bonus is off then.
        /// </summary>
        private static bool Near(Vector3 at, float range) => Me != null && Vector3.Distance(Me.transform.position, at) <= range;

        internal static void Register()
        {
            // Local shorthand for SkillUnlocks.Add.
            void U(Skills.SkillType t, int lvl, string name, string text) => SkillUnlocks.Add(t, lvl, name, text);
            if (!ZallarexSkills.On) return;

            // These two icons are put on other characters (the mount and tamed animals) by
            // RideTick and AnimalTick; the three buffs below are applied to the player through
            // SkillEffects.Apply.
            TrustedIcon = SkillEffects.Debuff("trustedmount", "Trusted Mount", "dmg_holy");
            PawIcon = SkillEffects.Debuff("packleader", "Pack Leader", "dmg_nature");
            SecondWindCd = SkillEffects.Buff("secondwind", "Second Wind (cooldown)", "dmg_spirit");
            Transporter = SkillEffects.Buff("mastertransporter", "Master Transporter", "dmg_earth");
            StormIcon = SkillEffects.Buff("stormchaser", "Storm Chaser", "dmg_lightning");

            // Riding
            U(Ride, 25, "Trusted Mount", "Your mount takes 25% less damage while you ride it.");
            // RideTick deals this as blunt damage and only while the saddle speed reads as
            // running.
            U(Ride, 50, "Trample", "Galloping into an enemy knocks it back for 10% of your mount's max health.");
            // Triggers when saddle stamina is at or below 1; the 5 minutes come from a 300-second
            // cooldown status.
            U(Ride, 75, "Second Wind", "When your mount runs out of stamina it gets half back (every 5 minutes).");
            U(Ride, 100, "Bonded Mount", "Your mount heals 1% of its max health per second while you ride it.");
            // Animal Handling
            U(Animals, 25, "Hives Anywhere", "Beehives you built make honey in any biome.");
            U(Animals, 50, "Gentle Hand", "Young animals near you grow up 50% faster; tamed animals near you don't flee.");
            U(Animals, 75, "Bloodline", "Animals you tame or breed can gain extra stars.");
            U(Animals, 100, "Pack Leader", "Tamed animals fighting near you deal 25% more damage and take 25% less.");
            // Packmaster
            U(Pack, 25, "Efficient Packing", "Your items count 0.5% lighter per Packmaster level.");
            U(Pack, 50, "Sturdy Wheels", "Carts you pull take 75% less damage.");
            // The DeepKey unique key is what keeps it once earned.
            U(Pack, 75, "Deep Pockets", "Your inventory gets one extra row (kept for good once earned).");
            U(Pack, 100, "Master Transporter", "You move 25% faster while pulling a cart.");
            // Sailing
            U(Sail, 25, "Mariner", "The ship you steer repairs 1% of its health every 15 seconds.");
            U(Sail, 50, "Steady Hull", "The ship you steer takes no damage from bumping into things.");
            U(Sail, 75, "Storm Chaser", "Sail 10% faster in storms; no damage from slamming off big waves.");
            U(Sail, 100, "Master Mariner", "The ship you steer repairs 1% of its health every 5 seconds.");

            // damage taken and dealt
            SkillEffects.DamageTaken.Add((c, h) => Me != null && c != null && At(Ride, 25) && Me.IsRiding() && MountOf(Me) == c ? 0.75f : 1f);
            // PackLeader is tested on the attacker here and on the target in the next line.
            SkillEffects.DamageDealt.Add((a, t, h) => PackLeader(a) ? 1.25f : 1f);
            SkillEffects.DamageTaken.Add((c, h) => PackLeader(c) ? 0.75f : 1f);
        }

        /// <summary>
        /// Qualifies a tamed non-player, non-summon character when SharedSkills.BestAnimalHandling
        /// reports at least 100 within 30 units of it; this check does not use the Pack Leader
        /// icon.
        /// </summary>
        private static bool PackLeader(Character c)
        {
            return c != null && ZallarexSkills.On && !c.IsPlayer() && c.IsTamed()
                && !ZallarexSummons.IsAnySummon(c)
                && SharedSkills.BestAnimalHandling(c.transform.position, 30f) >= 100f;
        }

        /// <summary>
        /// Null when the player is not riding or when the doodad controller is not a Sadle.
        /// </summary>
        private static Character MountOf(Player p)
        {
            var d = p != null && p.IsRiding() ? p.GetDoodadController() as Sadle : null;
            return d != null ? d.GetCharacter() : null;
        }

        /// <summary>
        /// SharedSkills.Tick runs even when skills are off or the player is dead. Each section has
        /// its own try block so a failure in one still lets the others run. `second` becomes true
        /// on the call where the accumulated time reaches 1 s; at 60 fps that is about every 60th
        /// call.
        /// </summary>
        internal static void Tick()
        {
            try { SharedSkills.Tick(); } catch { }
            if (!ZallarexSkills.On || Me == null || Me.IsDead()) return;
            float dt = Time.deltaTime;
            bool second = (_second += dt) >= 1f;
            // Resetting to zero instead of subtracting 1 drops the leftover fraction of a second.
            if (second) _second = 0f;
            try { RideTick(second); } catch { }
            try { if (second) AnimalTick(); } catch { }
            try { PackTick(); } catch { }
            try { SailTick(dt); } catch { }
        }

        /// <summary>
        /// Private game members looked up once; each may be null, and every use checks for that.
        /// </summary>
        private static readonly System.Reflection.MethodInfo MSetStamina = AccessTools.Method(typeof(Sadle), "SetStamina");
        private static readonly System.Reflection.FieldInfo FSadleSpeed = AccessTools.Field(typeof(Sadle), "m_speed");
        private static readonly System.Reflection.FieldInfo FVagons = AccessTools.Field(typeof(Vagon), "m_instances");
        /// <summary>
        /// Time each enemy was last trampled, used for the 2-second lockout.
        /// </summary>
        private static readonly Dictionary<Character, float> _trampled = new Dictionary<Character, float>();

        private static void RideTick(bool second)
        {
            var saddle = Me.IsRiding() ? Me.GetDoodadController() as Sadle : null;
            var mount = saddle != null ? saddle.GetCharacter() : null;
            if (mount == null) return;
            // A 2-second icon refreshed every second stays up while riding and lapses soon after
            // dismounting.
            if (second && At(Ride, 25)) SkillEffects.Debuff(mount, TrustedIcon, 2f, 1, 0f);
            // Bonded Mount
            if (second && At(Ride, 100) && mount.GetHealth() < mount.GetMaxHealth())
                mount.Heal(mount.GetMaxHealth() * 0.01f, true);
            // Second Wind: when stamina hits zero set it back to half (once per 5 minutes)
            if (At(Ride, 75) && saddle.GetStamina() <= 1f && !SkillEffects.Mine(SecondWindCd) && MSetStamina != null)
            {
                // Applying the 300-second cooldown status blocks any repeat while
                // SkillEffects.Mine reports it active.
                MSetStamina.Invoke(saddle, new object[] { saddle.GetMaxStamina() * 0.5f });
                SkillEffects.Apply(SecondWindCd, 300f, 1, 1, "Second Wind is recovering", 0f);
                Me.Message(MessageHud.MessageType.TopLeft, "Second Wind!");
            }
            // Trample: galloping through enemies ahead knocks them back
            if (!At(Ride, 50)) return;
            int speedInt = -1;
            // Stays -1 if the field is missing or cannot be converted, which then fails the check
            // below.
            try { speedInt = Convert.ToInt32(FSadleSpeed?.GetValue(saddle)); } catch { }
            if (speedInt != 2) return; // Run
            // The search centre sits 1.5 units ahead of the mount, with a radius of 2 plus the
            // mount's radius.
            var ahead = mount.transform.position + mount.transform.forward * 1.5f;
            foreach (var e in SkillEffects.EnemiesNear(ahead, 2f + mount.GetRadius(), mount))
            {
                // Example: an enemy hit at t=10 s is skipped until t=12 s.
                if (_trampled.TryGetValue(e, out float last) && Time.time - last < 2f) continue; // 2s lockout per enemy
                _trampled[e] = Time.time;
                // The hit originates at the mount's position.
                var hit = SkillEffects.NewHit(e, Ride, mount.transform.position);
                hit.m_ranged = false;
                // A mount with 1000 max health deals 100 blunt damage.
                hit.m_damage.m_blunt = mount.GetMaxHealth() * 0.1f;
                hit.m_pushForce = 80f;
                hit.m_staggerMultiplier = 1f;
                e.Damage(hit);
            }
            // Clearing bounds the map size but also drops every lockout, so recently hit enemies
            // can be hit again at once.
            if (_trampled.Count > 64) _trampled.Clear();
        }

        // ------------------------------------------------------------------ animals
        private static readonly Dictionary<MonsterAI, float> _flee = new Dictionary<MonsterAI, float>();

        /// <summary>
        /// Runs once per second from Tick. With Gentle Hand, each tamed animal within 30 units has
        /// its flee threshold saved and zeroed; once it leaves range or the skill no longer
        /// applies, the value is restored. With Pack Leader, animals nearby that are attacking or
        /// alerted get the icon.
        /// </summary>
        private static void AnimalTick()
        {
            bool calmHerd = At(Animals, 50);
            bool pack = At(Animals, 100);
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed() || ZallarexSummons.IsAnySummon(c)) continue;
                bool nearMe = Near(c.transform.position, 30f);
                var ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    if (calmHerd && nearMe)
                    {
                        // The ContainsKey guard keeps the first saved value, because saving again
                        // would store the zero.
                        if (!_flee.ContainsKey(ai)) { _flee[ai] = ai.m_fleeIfLowHealth; ai.m_fleeIfLowHealth = 0f; }
                    }
                    else if (_flee.TryGetValue(ai, out float orig))
                    {
                        ai.m_fleeIfLowHealth = orig;
                        _flee.Remove(ai);
                    }
                }
                if (pack && nearMe && (c.InAttack() || (ai != null && ai.IsAlerted())))
                    SkillEffects.Debuff(c, PawIcon, 2f, 1, 0f);
            }
            // Destroyed AIs compare equal to null under Unity's ==, so they are collected first
            // and then removed, since a dictionary cannot be changed while it is being enumerated.
            if (_flee.Count > 0)
            {
                var gone = new List<MonsterAI>();
                foreach (var kv in _flee) if (kv.Key == null) gone.Add(kv.Key);
                foreach (var g in gone) _flee.Remove(g);
            }
        }

        private static readonly System.Reflection.MethodInfo MRemaining = AccessTools.Method(typeof(Tameable), "GetRemainingTime");
        private static readonly System.Reflection.MethodInfo MPregnant = AccessTools.Method(typeof(Procreation), "IsPregnant");
        private static readonly System.Reflection.FieldInfo FTameChar = AccessTools.Field(typeof(Tameable), "m_character");
        private static readonly System.Reflection.FieldInfo FHivePiece = AccessTools.Field(typeof(Beehive), "m_piece");

        /// <summary>
        /// Reads the static Vagon instance list by reflection and returns the first cart attached
        /// to the local player, or null if there is none or on any error.
        /// </summary>
        internal static Vagon AttachedCart()
        {
            try
            {
                var carts = FVagons?.GetValue(null) as IList;
                if (carts == null) return null;
                // The v != null test relies on Unity's null check to skip destroyed carts.
                foreach (var o in carts) if (o is Vagon v && v != null && v.IsAttached(Me)) return v;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs on every Tick: weight recount check, a 1.5-second Master Transporter status
        /// refreshed while pulling a cart, then the Deep Pockets grant.
        /// </summary>
        private static void PackTick()
        {
            PackWeightTick();
            if (At(Pack, 100) && AttachedCart() != null)
                SkillEffects.Apply(Transporter, 1.5f, 1, 1, "+25% movement speed while pulling a cart", 25f);
            DeepPockets();
        }

        private const string KInvRows = "invrows";

        /// <summary>
        /// Example: a saved "5" gives 6 rows; with no saved value and a height of 4, the result is
        /// 5; at 9 nothing is added. Values outside 4–9 are clamped first.
        /// </summary>
        private static void DeepPockets()
        {
            if (!At(Pack, 75) || Me.TryGetUniqueKeyValue(DeepKey, out var _)) return;
            int rows = Me.TryGetUniqueKeyValue(KInvRows, out var savedRows) && int.TryParse(savedRows, out var cached)
                ? Mathf.Clamp(cached, 4, 9)
                : Mathf.Clamp(Me.GetInventory().GetHeight(), 4, 9);
            // The key is set before the cap check, so a player already at 9 rows also uses up the
            // grant and it is not retried.
            Me.AddUniqueKeyValue(DeepKey, "1");
            if (rows >= 9) { Plugin.Log.LogInfo("Deep Pockets: the inventory already has the most rows (9)"); return; }
            Me.SetInventorySize(rows + 1);
            Plugin.Log.LogInfo($"Deep Pockets: inventory rows {rows} -> {rows + 1}");
            Me.Message(MessageHud.MessageType.Center, "<color=#d8c49a>Deep Pockets: your inventory has one more row</color>");
        }

        private static void SailTick(float dt)
        {
            // Publishing happens only when this client owns the player's ZDO.
            if ((_crewSync += dt) >= 5f)
            {
                _crewSync = 0f;
                var nv = Me.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(KSail, L(Sail));
            }
            var ship = Me.GetControlledShip();
            // Resetting here makes each steering session wait a full interval before the first
            // repair.
            if (ship == null || !At(Sail, 25)) { _repair = 0f; return; }
            if (At(Sail, 75) && Stormy())
                SkillEffects.Apply(StormIcon, 2f, 1, 1, "+10% sailing speed in the storm", 0f);
            // Example: at level 100, repair happens every 5 s; from 25 to 99, every 15 s; each
            // repair adds 1% of m_health.
            float interval = At(Sail, 100) ? 5f : 15f;
            if ((_repair += dt) < interval) return;
            _repair = 0f;
            var wnt = ship.GetComponent<WearNTear>();
            var nview = ship.GetComponent<ZNetView>();
            // Only the ship's ZDO owner writes its health.
            if (wnt == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            // A missing health value defaults to full, so nothing is repaired.
            float hp = zdo.GetFloat(ZDOVars.s_health, wnt.m_health);
            if (hp >= wnt.m_health) return;
            // Example: m_health 1000 and hp 995 give min(1000, 1005) = 1000.
            float healed = Mathf.Min(wnt.m_health, hp + wnt.m_health * 0.01f);
            zdo.Set(ZDOVars.s_health, healed);
            // Broadcast so every client picks up the new health.
            nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", healed);
        }

        private static bool Stormy()
        {
            // Matches "storm" anywhere in the current environment name, ignoring case; a missing
            // environment or any exception counts as not stormy.
            try { var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
                return env != null && env.m_name != null && env.m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        // ------------------------------------------------------------------ patch
        internal static void Patch(Harmony h)
        {
            // Resolves the method by argument types when they are given. It logs a warning and
            // skips when the method is not found or patching throws. Postfixes get Priority.Low,
            // so they run after postfixes of normal priority.
            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null)
            {
                try
                {
                    var m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (m == null) { Plugin.Log.LogWarning($"Utility bonuses: {t.Name}.{method} not found (game update?)"); return; }
                    h.Patch(m,
                        prefix != null ? new HarmonyMethod(typeof(UtilityBonuses), prefix) : null,
                        postfix != null ? new HarmonyMethod(typeof(UtilityBonuses), postfix) { priority = Priority.Low } : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Utility bonuses ({t.Name}.{method}): {e.Message}"); }
            }

            // With skills off, nothing is patched.
            if (!ZallarexSkills.On) return;
            // Animal Handling: taming/growth/breeding ticks
            Hook(typeof(Tameable), "GetHoverText", null, null, nameof(TameHoverPost));
            Hook(typeof(Tameable), "Tame", null, null, nameof(TamePost));
            Hook(typeof(Procreation), "Procreate", null, nameof(ProcreatePre), nameof(ProcreatePost));
            Hook(typeof(Growup), "GrowUpdate", null, nameof(GrowPre), nameof(GrowPost));
            Hook(typeof(Growup), "Start", null, null, nameof(GrowStartPost));
            // Hives anywhere + tended label
            Hook(typeof(Beehive), "CheckBiome", null, null, nameof(BiomePost));
            Hook(typeof(Beehive), "GetHoverText", null, null, nameof(HiveHoverPost));
            // Packmaster: lighter items + cart tooltips + cart damage
            Hook(typeof(Inventory), "UpdateTotalWeight", null, null, nameof(WeightPost));
            Hook(typeof(Vagon), "GetHoverText", null, null, nameof(CartHoverPost));
            // Only the Damage(HitData) overload is hooked; its argument reaches the prefix as __0.
            Hook(typeof(WearNTear), "Damage", new[] { typeof(HitData) }, nameof(WntDamagePre), null);
            // Sailing: storm waves mask, sail drag, steady hull
            Hook(typeof(Ship), "UpdateWaterForce", null, nameof(WavePre), nameof(WavePost));
            Hook(typeof(Ship), "GetWindAngleFactor", null, null, nameof(WindPost));
            Hook(typeof(Ship), "GetSailForce", null, null, nameof(SailForcePost));
        }

        // ----- Animal Handling -----
        private static void TameHoverPost(Tameable __instance, ref string __result)
        {
            try
            {
                // Private Tameable field holding the character; without it, the hover text is left
                // unchanged.
                var c = FTameChar?.GetValue(__instance) as Character;
                if (c == null) return;
                var sb = new StringBuilder(__result);
                // Progress shown for an untamed animal: with tamingTime 1800 and 450 s remaining,
                // it reads 75%. The multiplier is display only; with a skill factor of 0.5 it
                // shows ×3.5.
                if (!c.IsTamed() && MRemaining != null && __instance.m_tamingTime > 0f)
                {
                    float remaining = (float)MRemaining.Invoke(__instance, null);
                    float pct = Mathf.Clamp01(1f - remaining / __instance.m_tamingTime) * 100f;
                    float mult = 1f + 5f * (Me != null ? Me.GetSkillFactor(Animals) : 0f);
                    sb.Append($"\n<color=#ffd56a>Taming ×{mult:0.0} · {pct:0}%</color>");
                }
                var procreation = __instance.GetComponent<Procreation>();
                if (procreation != null && MPregnant != null && (bool)MPregnant.Invoke(procreation, null))
                {
                    var pzdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                    // The pregnancy start is stored as DateTime ticks; 0 means no start time, and
                    // no line is added.
                    long pregnantSince = pzdo != null ? pzdo.GetLong("pregnant", 0) : 0;
                    if (pregnantSince > 0 && ZNet.instance != null)
                    {
                        double elapsed = (ZNet.instance.GetTime() - new DateTime(pregnantSince)).TotalSeconds;
                        // Uses the same BreedFactor as ProcreatePre. Example: duration 600, factor
                        // 1.5 and elapsed 100 leave 300 s, shown as 5 min.
                        double remaining = procreation.m_pregnancyDuration / BreedFactor(procreation.transform.position) - elapsed;
                        if (remaining > 0)
                            sb.Append($"\n<color=#9fe39f>Pregnant: about {Mathf.CeilToInt((float)(remaining / 60))} min left</color>");
                    }
                }
                var grow = __instance.GetComponent<Growup>();
                var baby = grow != null ? grow.GetComponent<BaseAI>() : null;
                if (baby != null)
                {
                    // Example: grow time 3000 with factor 1.5, spawned 600 s ago, leaves 1400 s,
                    // and 23.3 minutes rounds up to 24.
                    double remaining = grow.m_growTime / GrowFactor(grow.transform.position) - baby.GetTimeSinceSpawned().TotalSeconds;
                    if (remaining > 0)
                        sb.Append($"\n<color=#9fe39f>Grows up in about {Mathf.CeilToInt((float)(remaining / 60))} min</color>");
                }
                __result = sb.ToString();
            }
            catch { }
        }

        /// <summary>Breeding multiplier from Animal Handling near the parent (0.5% per level, max ×1.5).</summary>
        private static float BreedFactor(Vector3 at) => Near(at, 30f) ? 1f + 0.005f * L(Animals) : 1f;

        /// <summary>Growth multiplier (Gentle Hand, 50%): ×1.5 near the player.</summary>
        private static float GrowFactor(Vector3 at) => At(Animals, 50) && Near(at, 30f) ? 1.5f : 1f;

        /// <summary>
        /// When a boost applies, this saves the originals in __state and shortens the duration and
        /// raises the chance only for the Procreate call; ProcreatePost restores them. Example at
        /// level 100 (factor 1.5): duration 600 becomes 400, and chance 0.5 becomes 0.75 (0.8 would
        /// cap at 1).
        /// </summary>
        private static void ProcreatePre(Procreation __instance, out SavedBreeding __state)
        {
            __state = default;
            float f = BreedFactor(__instance.transform.position);
            // BreedFactor is 1 when out of range or at level 0, and then nothing is changed.
            if (f <= 1f) return;
            __state = new SavedBreeding { On = true, Duration = __instance.m_pregnancyDuration, Chance = __instance.m_pregnancyChance };
            __instance.m_pregnancyDuration /= f;
            __instance.m_pregnancyChance = Mathf.Min(1f, __instance.m_pregnancyChance * f);
        }

        private static void ProcreatePost(Procreation __instance, SavedBreeding __state)
        {
            if (!__state.On) return;
            __instance.m_pregnancyDuration = __state.Duration;
            __instance.m_pregnancyChance = __state.Chance;
        }

        /// <summary>
        /// Same save-and-restore pattern; -1 means the grow time was left untouched.
        /// </summary>
        private static void GrowPre(Growup __instance, out float __state)
        {
            __state = -1f;
            float f = GrowFactor(__instance.transform.position);
            if (f <= 1f) return;
            __state = __instance.m_growTime;
            __instance.m_growTime /= f;
        }

        private static void GrowPost(Growup __instance, float __state)
        {
            if (__state >= 0f) __instance.m_growTime = __state;
        }

        /// <summary>
        /// A newly tamed animal within 30 units of the player gets one Bloodline roll with no level
        /// cap.
        /// </summary>
        private static void TamePost(Tameable __instance)
        {
            try
            {
                var c = FTameChar?.GetValue(__instance) as Character;
                if (c != null && Near(c.transform.position, BloodlineRange)) Bloodline(c, int.MaxValue);
            }
            catch { }
        }

        /// <summary>A freshly spawned young animal gets one Bloodline roll, once per animal.</summary>
        private static void GrowStartPost(Growup __instance)
        {
            try
            {
                // Only the ZDO owner rolls, and the flag stored in the ZDO limits it to once per
                // animal across reloads.
                var nv = __instance.GetComponent<ZNetView>();
                var c = __instance.GetComponent<Character>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || c == null) return;
                var zdo = nv.GetZDO();
                if (zdo.GetBool(BloodlineKey, false)) return;
                // The flag is set before the age check, so older animals that are loaded are
                // marked too and never rolled.
                zdo.Set(BloodlineKey, true);
                var ai = __instance.GetComponent<BaseAI>();
                if (ai != null && ai.GetTimeSinceSpawned().TotalSeconds > 30) return; // loaded grown animal, not a fresh baby
                if (Near(c.transform.position, BloodlineRange)) Bloodline(c, 111);
                // Caps the level at 111 whether or not a roll happened.
                if (c.GetLevel() > 111) c.SetLevel(111);
            }
            catch { }
        }

        /// <summary>
        /// Roll probability is Chance × level / 100, so Animal Handling 100 gives 25% and 80 gives
        /// 20%.
        /// </summary>
        private const float Chance = 0.25f;
        private const float Step = 0.1f;
        private const float BloodlineRange = 30f;
        private const string BloodlineKey = "zallarex_bl";

        /// <summary>
        /// Example: a level-31 animal has 30 stars and gains round(3.0) = 3, reaching level 34; a
        /// level-1 animal gains the minimum of 1. No change is made once maxLevel is reached.
        /// </summary>
        private static void Bloodline(Character c, int maxLevel)
        {
            if (!At(Animals, 75)) return;
            if (UnityEngine.Random.value >= Chance * L(Animals) / 100f) return;
            int before = Mathf.Max(0, c.GetLevel() - 1);                // stars equal level - 1
            int bonus = Mathf.Max(1, Mathf.RoundToInt(before * Step));  // a tenth of the current stars, min 1
            int next = Mathf.Min(maxLevel, c.GetLevel() + bonus);
            if (next <= c.GetLevel()) return;
            c.SetLevel(next);
            Me.Message(MessageHud.MessageType.Center, $"<color=#ffd56a>Bloodline! {c.GetHoverName()} gained {next - 1 - before} star(s)</color>");
        }

        /// <summary>
        /// A hive counts as tended when the player has Animal Handling 25 and is the piece's
        /// creator.
        /// </summary>
        private static bool Tended(Beehive b)
        {
            var piece = FHivePiece?.GetValue(b) as Piece;
            return At(Animals, 25) && piece != null && piece.IsCreator();
        }

        private static void BiomePost(Beehive __instance, ref bool __result)
        {
            // Only turns a failed biome check into a pass; it never fails one that passed.
            try { if (!__result && Tended(__instance)) __result = true; } catch { }
        }

        private static void HiveHoverPost(Beehive __instance, ref string __result)
        {
            try { if (Tended(__instance)) __result += "\n<color=#9fe39f>Tended</color>"; } catch { }
        }

        // ----- Packmaster -----
        /// <summary>Weight multiplier from the Efficient Packing level (each item counts lighter).</summary>
        internal static float PackFactor() => At(Pack, 25) ? Mathf.Max(0.5f, 1f - 0.005f * L(Pack)) : 1f;

        private static readonly FieldInfo FTotalWeight = AccessTools.Field(typeof(Inventory), "m_totalWeight");
        private static readonly MethodInfo MUpdateWeight = AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");

        /// <summary>
        /// Applies only to the local player's inventory: it scales the stored total by PackFactor
        /// and records the inventory and factor used. Example: Packmaster 60 gives 0.7, so 100
        /// weight counts as 70.
        /// </summary>
        private static void WeightPost(Inventory __instance)
        {
            try
            {
                if (Me == null || FTotalWeight == null || __instance != Me.GetInventory()) return;
                float f = PackFactor();
                _packedInv = __instance;
                _packedFactor = f;
                if (f < 1f) FTotalWeight.SetValue(__instance, (float)FTotalWeight.GetValue(__instance) * f);
            }
            catch { }
        }

        // recount the weight whenever the inventory or the packing factor has changed since the last recount
        private static Inventory _packedInv;
        private static float _packedFactor = 1f;

        /// <summary>
        /// Calls UpdateTotalWeight again only when the inventory object or PackFactor differs from
        /// what WeightPost last applied; the postfix then applies the new factor.
        /// </summary>
        private static void PackWeightTick()
        {
            var inv = Me.GetInventory();
            if (inv == null || MUpdateWeight == null) return;
            if (inv == _packedInv && Mathf.Approximately(PackFactor(), _packedFactor)) return;
            MUpdateWeight.Invoke(inv, null);
        }

        private static void CartHoverPost(Vagon __instance, ref string __result)
        {
            try
            {
                if (Me == null || L(Pack) <= 0f) return;
                // Display only: 0.8% per level, capped at 95, so level 50 shows 40%.
                __result += $"\n<color=#d8c49a>{Mathf.Min(95f, 0.8f * L(Pack)):0}% lighter to pull</color>";
                if (At(Pack, 50)) __result += "\n<color=#d8c49a>Sturdy Wheels: 75% less damage</color>";
            }
            catch { }
        }

        // ----- Sailing -----
        private static bool _wave;

        /// <summary>
        /// Any WearNTear damage during UpdateWaterForce is treated as wave damage by WntDamagePre.
        /// </summary>
        private static void WavePre() => _wave = true;
        private static void WavePost() => _wave = false;

        /// <summary>Sturdy Wheels (cart damage) and Steady Hull (gentle bumps and storm pummelling).</summary>
        private static bool WntDamagePre(WearNTear __instance, HitData __0)
        {
            try
            {
                // Returning true lets the original Damage run; returning false skips it entirely.
                if (__0 == null || Me == null) return true;
                var vagon = __instance.GetComponent<Vagon>();
                if (vagon != null)
                {
                    // Damage to a cart attached to the player is scaled to 25%, and the hit still
                    // goes through.
                    if (At(Pack, 50) && vagon.IsAttached(Me)) __0.ApplyModifier(0.25f);
                    return true;
                }
                var ship = __instance.GetComponent<Ship>();
                // Only the ship the local player is steering is protected.
                if (ship == null || Me.GetControlledShip() != ship) return true;
                if (_wave) return !At(Sail, 75); // big waves and storm surges: a sturdy captain doesn't slam off them
                var ht = __0.m_hitType;
                // A bump here means no attacker and a hit type of Impact, Boat, Structural or
                // Undefined.
                bool bump = __0.GetAttacker() == null
                    && (ht == HitData.HitType.Impact || ht == HitData.HitType.Boat || ht == HitData.HitType.Structural || ht == HitData.HitType.Undefined);
                if (bump && At(Sail, 50)) return false; // bumps without an attacker no longer hurt the hull
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Replaces the game's wind angle factor for the player's ship once Sailing is above 0.
        /// </summary>
        private static void WindPost(Ship __instance, ref float __result)
        {
            try
            {
                if (Me == null || Me.GetControlledShip() != __instance || EnvMan.instance == null) return;
                float l = L(Sail);
                if (l <= 0f) return;
                // align is 1 when the wind blows against the bow, 0 when it comes across, and -1
                // when it comes from astern.
                float align = Vector3.Dot(EnvMan.instance.GetWindDir(), -__instance.transform.forward);
                float minAngle = 41f - 0.21f * l; // sail angle tightens from about 40 to 20 degrees over 0-100
                float a = Mathf.Cos(minAngle * Mathf.Deg2Rad);
                float b = Mathf.Min(0.999f, a + 0.05f);
                float add = Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(align));
                // t is 1 for align at or below a and fades to 0 at b. Example at level 100:
                // minAngle 20, a ≈ 0.940, b ≈ 0.990; crosswind gives 1.0, wind from astern gives
                // 0.7.
                float t = 1f - Mathf.Clamp01((align - a) / (b - a));
                __result = add * t; // same shape the game uses, wider cone and faster when sailing cleanly
            }
            catch { }
        }

        /// <summary>
        /// Private list of the players aboard the ship.
        /// </summary>
        private static readonly FieldInfo FShipPlayers = AccessTools.Field(typeof(Ship), "m_players");

        /// <summary>
        /// Multiplies the sail force of the player's ship. Example: crewmates at 100 and 40 give
        /// 1.25 × 1.1 = 1.375, and a storm with Sailing 75 raises that to 1.5125.
        /// </summary>
        private static void SailForcePost(Ship __instance, ref Vector3 __result)
        {
            try
            {
                if (Me == null || Me.GetControlledShip() != __instance) return;
                float mult = 1f;
                if (At(Sail, 75) && Stormy()) mult *= 1.1f;
                // every other crew member aboard adds speed from their own Sailing level,
                // read from the synced zdo key
                if (FShipPlayers?.GetValue(__instance) is List<Player> crew)
                {
                    foreach (var p in crew)
                    {
                        if (p == null || p == Me) continue;
                        var zdo = p.GetComponent<ZNetView>()?.GetZDO();
                        float s = zdo != null ? zdo.GetFloat(KSail, 0f) : 0f;
                        // Levels read from the ZDO are clamped to 0–100, so a crewmate adds at
                        // most 25%.
                        mult *= 1f + 0.0025f * Mathf.Clamp(s, 0f, 100f);
                    }
                }
                if (mult != 1f) __result = __result * mult;
            }
            catch { }
        }

        // ------------------------------------------------------------------ small helpers
        private struct SavedBreeding { public bool On; public float Duration, Chance; }
    }
}
