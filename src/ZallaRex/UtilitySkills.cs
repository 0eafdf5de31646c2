/*
 * Turns the local player's riding, sailing, animal tending and load hauling into experience for
 * the vanilla Ride skill and three registered skills, then uses Harmony patches to scale game
 * values by those skill levels. Tick is meant to run every frame. It measures horizontal movement
 * against positions kept from the previous frame, banks gallop and sailing distance until the
 * activity pauses, and drives a once-per-second heartbeat for the steady trickle grants. The
 * patches read the skill type fields that Register fills in, so Register has to run before Patch
 * for the hooks to refer to the registered skills. Every static field belongs to one local player
 * at a time and is reset when that player changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // ============================================================
    //  Custom utility skills: really use them, really feel it.
    //    - Riding           (vanilla skill + stamina breathing room)
    //    - Animal Handling  (taming, breeding, tamed animals, beehives)
    //    - Packmaster       (carrying & pulling)
    //    - Sailing          (steering a ship + crewing one)
    // ============================================================
    internal static class UtilitySkills
    {
        // ---- skills ----
        internal const Skills.SkillType Ride = Skills.SkillType.Ride;
        /// <summary>
        /// Filled in by Register; until then these hold the enum's default value.
        /// </summary>
        internal static Skills.SkillType AnimalHandling;
        internal static Skills.SkillType Packmaster;
        internal static Skills.SkillType Sailing;

        /// <summary>
        /// Player the position baselines and banked distances belong to; a different local player
        /// resets them in Tick.
        /// </summary>
        private static Player _for;
        /// <summary>
        /// Positions from the previous frame, used to measure per-frame movement of the player and
        /// of the ridden saddle.
        /// </summary>
        private static Vector3 _lastPos, _lastMount;
        /// <summary>
        /// Accumulates frame time for the once-per-second tick.
        /// </summary>
        private static float _second;
        /// <summary>
        /// Gallop distance banked for a lump grant, and the time since galloping last stopped.
        /// </summary>
        private static float _gallopDist, _gallopIdle;
        /// <summary>
        /// Steering distance banked for a lump grant, and the time since steering a moving ship
        /// last stopped.
        /// </summary>
        private static float _sailDist, _sailIdle;
        /// <summary>
        /// Gates the heavy-load check to once every 3 seconds.
        /// </summary>
        private static float _packTimer;
        /// <summary>
        /// Vanilla regen values captured the first time each saddle is seen, so the level bonus
        /// multiplies the original value instead of compounding every frame.
        /// </summary>
        private static readonly Dictionary<Sadle, Vector2> _baseRegen = new Dictionary<Sadle, Vector2>();
        /// <summary>
        /// Reflective handles to non-public members; any of them can be null if the member is not
        /// found, and their users check for that or catch the failure.
        /// </summary>
        private static readonly FieldInfo FSadleSpeed = AccessTools.Field(typeof(Sadle), "m_speed");
        private static readonly FieldInfo FVagons = AccessTools.Field(typeof(Vagon), "m_instances");
        private static readonly FieldInfo FDropChar = AccessTools.Field(typeof(CharacterDrop), "m_character");
        private static readonly FieldInfo FTameChar = AccessTools.Field(typeof(Tameable), "m_character");
        private static readonly MethodInfo MHoney = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");

        // ============================ registration ============================
        internal static void Register()
        {
            // With the skill system off nothing is registered and the skill fields keep their
            // defaults.
            if (!ZallarexSkills.On) return;
            AnimalHandling = ZallarexSkills.Register("animalhandling", "Animal Handling",
                "Taming, breeding, tamed animals and beehives.", Ride);
            Packmaster = ZallarexSkills.Register("packmaster", "Packmaster",
                "Carrying heavy loads and pulling carts.", Skills.SkillType.Run);
            Sailing = ZallarexSkills.Register("sailing", "Sailing",
                "Steering ships and crewing them.", Skills.SkillType.Swim);
            // The vanilla Ride skill is handed to Manage together with the three new ones.
            foreach (Skills.SkillType t in new[] { Ride, AnimalHandling, Packmaster, Sailing })
                ZallarexSkills.Manage(t);
        }

        private static Player Me { get { return Player.m_localPlayer; } }
        private static float Lvl(Skills.SkillType t) { return ZallarexSkills.Level(Me, t); }
        private static bool Near(Vector3 at, float range)
        {
            // A missing local player counts as not near anything.
            return Me != null && Vector3.Distance(Me.transform.position, at) <= range;
        }
        private static int RoundRandom(float v)
        {
            // Rounds randomly so the expected result equals v: 2.3 gives 2, plus 1 with a 30%
            // chance.
            return Mathf.FloorToInt(v) + (UnityEngine.Random.value < (v - Mathf.Floor(v)) ? 1 : 0);
        }
        // biome tier, scales the taming reward
        private static int BiomeTier(Vector3 at)
        {
            switch (Heightmap.FindBiome(at))
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                // Any biome not listed above gets the top tier.
                default: return 7;
            }
        }

        // ============================ ticking ============================
        internal static void Tick()
        {
            if (!ZallarexSkills.On) return;
            Player p = Me;
            // Clearing _for makes the next live player start from fresh baselines.
            if (p == null || p.IsDead()) { _for = null; return; }
            // Resetting the baseline stops the first frame from measuring from a stale position.
            if (p != _for) { _for = p; _lastPos = p.transform.position; _gallopDist = _sailDist = 0f; }

            float dt = Time.deltaTime;
            Vector3 np = p.transform.position;
            // Horizontal distance only, so climbing or falling earns nothing.
            float moved = Flat(np - _lastPos);
            _lastPos = np;
            if (moved > 30f) moved = 0f; // a teleport
            // The remainder carries over: _second at 0.8 plus dt 0.4 reaches 1.2, ticks, and keeps
            // 0.2.
            bool tick = (_second += dt) >= 1f;
            if (tick) _second -= 1f;

            RideTick(p, dt, tick);
            SailTick(p, dt, moved, tick);
            if (tick) TameTick(p);
            PackTick(p, dt, moved, tick);
        }

        private static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

        private static void RideTick(Player p, float dt, bool second)
        {
            // Only a Sadle doodad counts as riding; any other controlled doodad gives null.
            Sadle saddle = p.IsRiding() ? p.GetDoodadController() as Sadle : null;
            if (saddle == null)
            {
                // Dismounting flushes banked gallop distance at one experience per 4 units.
                if (_gallopDist > 0f) { ZallarexSkills.Grant(p, Ride, _gallopDist / 4f); _gallopDist = 0f; }
                return;
            }
            // vanilla regen plus the small levels-only breathing room
            Vector2 baseRegen;
            // Entries are added once per saddle and kept, so the stored value stays the vanilla
            // one.
            if (!_baseRegen.TryGetValue(saddle, out baseRegen))
                _baseRegen[saddle] = baseRegen = new Vector2(saddle.m_staminaRegen, saddle.m_staminaRegenHungry);
            // Level 50 gives a 1.25 multiplier on both regen rates.
            float bonus = 1f + 0.005f * Lvl(Ride);
            saddle.m_staminaRegen = baseRegen.x * bonus;
            saddle.m_staminaRegenHungry = baseRegen.y * bonus;

            Vector3 np = saddle.transform.position;
            float moved = Flat(np - _lastMount);
            _lastMount = np;
            // The same 30-unit cap also discards the jump from a saddle position recorded on an
            // earlier ride.
            if (moved > 30f) moved = 0f;
            int spd = -1;
            // If the field is missing or the conversion throws, spd stays -1 and the mount never
            // counts as galloping.
            try { spd = Convert.ToInt32(FSadleSpeed == null ? null : FSadleSpeed.GetValue(saddle)); }
            catch { }
            // Galloping needs speed value 2 and more than 1 unit per second of saddle movement.
            bool gallop = spd == 2 && moved > 1f * dt;
            // Banked distance is paid out after half a second without galloping: 40 units give 10
            // experience.
            if (gallop) { _gallopIdle = 0f; _gallopDist += moved; }
            else if (_gallopDist > 0f && (_gallopIdle += dt) > 0.5f)
            { ZallarexSkills.Grant(p, Ride, _gallopDist / 4f); _gallopDist = 0f; }
            // Per-second trickle while the mount moves faster than 0.1 units per second: 1 when
            // galloping, otherwise 0.25.
            if (second && moved > 0.1f * dt) ZallarexSkills.Grant(p, Ride, gallop ? 1f : 0.25f);
        }

        private static void SailTick(Player p, float dt, float moved, bool second)
        {
            Ship controlled = p.GetControlledShip();
            // A ship being steered also counts as the ship stood on.
            Ship standing = controlled != null ? controlled : p.GetStandingOnShip();
            // A ship counts as sailing when its speed exceeds 0.5 in either direction.
            bool sailing = standing != null && Mathf.Abs(standing.GetSpeed()) > 0.5f;
            if (controlled != null && sailing)
            {
                // Banks the player's own horizontal movement, which follows the ship while aboard.
                _sailIdle = 0f; _sailDist += moved;
                if (second) ZallarexSkills.Grant(p, Sailing, 0.5f);
            }
            else
            {
                // Once steering stops for more than a second, the bank pays one experience per 10
                // units: 200 units give 20.
                if (_sailDist > 0f && (_sailIdle += dt) > 1f)
                { ZallarexSkills.Grant(p, Sailing, _sailDist / 10f); _sailDist = 0f; }
                // Crew on a moving ship who are not steering get the same 0.5 per second.
                if (second && controlled == null && sailing) ZallarexSkills.Grant(p, Sailing, 0.5f);
            }
        }

        private static void TameTick(Player p)
        {
            int animals = 0;
            try
            {
                // Counts living, untamed, fed and unalerted tameable creatures within 30 units. An
                // exception keeps the count reached so far, which is still granted.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !Near(c.transform.position, 30f)) continue;
                    Tameable t = c.GetComponent<Tameable>(); if (t == null || t.IsHungry()) continue;
                    MonsterAI ai = c.GetComponent<MonsterAI>(); if (ai != null && ai.IsAlerted()) continue;
                    animals++;
                }
            }
            catch { }
            // 0.1 experience per counted animal per second.
            if (animals > 0) ZallarexSkills.Grant(p, AnimalHandling, 0.1f * animals);
        }

        private static void PackTick(Player p, float dt, float moved, bool second)
        {
            // Cart grants need the player to be moving that frame, at more than 0.1 units per
            // second.
            if (second && moved > 0.1f * dt)
            {
                Vagon cart = AttachedCart(p);
                if (cart != null)
                {
                    float rate = 0.1f;
                    try
                    {
                        Inventory inv = cart.m_container != null ? cart.m_container.GetInventory() : null;
                        // More than half the slots filled doubles the rate: 13 items in a 4 by 6
                        // inventory gives 26, which is over 24, so 0.2.
                        if (inv != null && inv.GetAllItems().Count * 2 > inv.GetWidth() * inv.GetHeight())
                            rate = 0.2f;
                    }
                    catch { }
                    ZallarexSkills.Grant(p, Packmaster, rate);
                }
            }
            // The heavy-load check runs every 3 seconds and only looks at this frame's movement.
            if ((_packTimer += dt) < 3f) return;
            _packTimer = 0f;
            if (moved <= 0f) return;
            // Weight 330 with a factor of 1 and a max carry of 300 gives 3 times 1.1, so 3.3
            // experience. The ratio is capped at 1.5, so a grant is at most 4.5.
            float heavy = p.GetInventory().GetTotalWeight() / UtilityBonuses.PackFactor();
            if (heavy < 275f) return;
            // The floor of 1 keeps the division from going by zero.
            float max = Mathf.Max(1f, p.GetMaxCarryWeight());
            ZallarexSkills.Grant(p, Packmaster, 3f * Mathf.Min(1.5f, heavy / max));
        }

        private static Vagon AttachedCart(Player p)
        {
            try
            {
                // Reads the static m_instances list and returns the first cart attached to the
                // player.
                IList all = FVagons == null ? null : FVagons.GetValue(null) as IList;
                if (all == null) return null;
                foreach (object o in all)
                {
                    Vagon vg = o as Vagon;
                    if (vg != null && vg.IsAttached(p)) return vg;
                }
            }
            catch { }
            return null;
        }

        // ============================ patches ============================
        internal static void Patch(Harmony h)
        {
            if (!ZallarexSkills.On) return;
            // Each hook fails on its own: a missing method or a patch error is logged and the rest
            // still apply.
            Hook(typeof(Character), "GetRunSpeedFactor", null, null, "MountSpeedPost");
            Hook(typeof(Tameable), "DecreaseRemainingTime", new[] { typeof(float) }, "TamingPre", null);
            Hook(typeof(Tameable), "Tame", null, null, "TamedPost");
            Hook(typeof(Procreation), "MakePregnant", null, null, "PregnantPost");
            Hook(typeof(Beehive), "Interact", null, "HoneyPre", "HoneyPost");
            Hook(typeof(CharacterDrop), "GenerateDropList", null, null, "TamedLootPost");
            Hook(typeof(Character), "OnDeath", null, "TamedDeathPre", null);
            Hook(typeof(Player), "GetMaxCarryWeight", null, null, "CarryPost");
            Hook(typeof(Vagon), "SetMass", new[] { typeof(float) }, "CartMassPre", null);
            Hook(typeof(Ship), "GetSailForce", null, null, "SailForcePost");
            Hook(typeof(Ship), "CustomFixedUpdate", null, "ShipUpdatePre", "ShipUpdatePost");
            Hook(typeof(WearNTear), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, "ShipDamagePre", null);
            Hook(typeof(Minimap), "UpdateExplore", null, "ExplorePre", "ExplorePost");

            // Raw patch helper; postfixes run at priority 200.
            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null)
            {
                try
                {
                    MethodInfo m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (m == null) { Plugin.Log.LogWarning("Utility skills: " + t.Name + "." + method + " not found (game update?)"); return; }
                    h.Patch(m,
                        prefix != null ? new HarmonyMethod(typeof(UtilitySkills).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)) : null,
                        postfix != null ? new HarmonyMethod(typeof(UtilitySkills).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)) { priority = 200 } : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Utility skills (" + t.Name + "." + method + "): " + e.Message); }
            }
        }

        // Riding: swap the rider-skill speed bonus of 25% for one of 35%.
        private static void MountSpeedPost(Character __instance, ref float __result)
        {
            try
            {
                if (__instance is Player || !__instance.HaveRider()) return;
                BaseAI ai = __instance.GetComponent<BaseAI>();
                float rs = ai != null ? ai.GetRiderSkill() : 0f;
                // Divides out a 25% rider bonus and applies 35% instead: a rider skill of 1 scales
                // the result by 1.35/1.25, which is 1.08.
                if (rs > 0f) __result *= (1f + 0.35f * rs) / (1f + 0.25f * rs);
            }
            catch { }
        }

        private static void TamingPre(Tameable __instance, ref float __0)
        {
            try
            {
                // __0 is the time taken off taming. A skill factor of 0.5 makes taming near the
                // local player 3.5 times faster.
                if (Near(__instance.transform.position, 30f))
                    __0 *= 1f + 5f * Me.GetSkillFactor(AnimalHandling);
            }
            catch { }
        }

        private static void TamedPost(Tameable __instance)
        {
            try
            {
                // Reward scales with the biome's tier: a tame in the swamp, tier 3, gives 30.
                if (Near(__instance.transform.position, 30f))
                    ZallarexSkills.Grant(Me, AnimalHandling, 10f * BiomeTier(__instance.transform.position));
            }
            catch { }
        }

        private static void PregnantPost(Procreation __instance)
        {
            // Five experience per pregnancy within 30 units of the local player.
            try { if (Near(__instance.transform.position, 30f)) ZallarexSkills.Grant(Me, AnimalHandling, 5f); }
            catch { }
        }

        private static void HoneyPre(Beehive __instance, Humanoid __0, out int __state)
        {
            __state = 0;
            // Records the honey level before the interaction, only for the local player, so
            // HoneyPost can compare it with the level afterwards.
            try { if (__0 == Me && MHoney != null) __state = (int)MHoney.Invoke(__instance, null); }
            catch { }
        }

        private static void HoneyPost(Beehive __instance, int __state)
        {
            if (__state <= 0 || Me == null) return;
            try
            {
                // With 4 honey before and 0 after, 4 counts. That grants 8 experience, and at
                // level 50 the extra is 4 times 0.5, so 2 bonus honey.
                __state -= (int)MHoney.Invoke(__instance, null); // only the honey taken counts
                if (__state <= 0) return;
                ZallarexSkills.Grant(Me, AnimalHandling, 2f * __state);
                int extra = RoundRandom(__state * 0.01f * Lvl(AnimalHandling)); // 1% of honey per level
                if (extra <= 0 || __instance.m_honeyItem == null) return;
                Transform at = __instance.m_spawnPoint != null ? __instance.m_spawnPoint : __instance.transform;
                // Bonus honey spawns within 0.3 units of the spawn point, or of the hive when
                // there is none.
                for (int i = 0; i < extra; i++)
                    UnityEngine.Object.Instantiate<GameObject>(
                        __instance.m_honeyItem.gameObject,
                        at.position + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
            }
            catch { }
        }

        // Animal Handling finds animal parts: a small bonus to whatever a tamed animal dropped.
        private static void TamedLootPost(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                // __result is edited in place, so the larger counts become the actual drops.
                if (__result == null || __result.Count == 0) return;
                Character c = FDropChar == null ? null : FDropChar.GetValue(__instance) as Character;
                if (c == null || !c.IsTamed() || ZallarexSummons.IsAnySummon(c)) return;
                float best = SharedSkills.BestAnimalHandling(c.transform.position, 20f);
                if (best <= 0f) return;
                float boss = MonsterControl.Enabled ? MonsterControl.LootMult(c) : 1f;
                for (int i = 0; i < __result.Count; i++)
                {
                    KeyValuePair<GameObject, int> drop = __result[i];
                    if (drop.Key == null || drop.Value <= 0) continue;
                    // The loot multiplier, floored at 1, is divided out first. Ten drops with a
                    // multiplier of 2 and a best level of 50 give 10 divided by 2, times 0.04,
                    // times 50, so 10 extra.
                    int extra = RoundRandom(drop.Value / Mathf.Max(1f, boss) * 0.04f * best);
                    if (extra > 0) __result[i] = new KeyValuePair<GameObject, int>(drop.Key, drop.Value + extra);
                }
            }
            catch { }
        }

        // A tamed animal's death teaches nearby players a little Animal Handling, more for higher levels.
        private static void TamedDeathPre(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer() || !__instance.IsTamed() || ZallarexSummons.IsAnySummon(__instance)) return;
                // A level 1 creature gives 1 experience; a level 3 creature gives 1.2.
                float lvl = Mathf.Max(0, __instance.GetLevel() - 1);
                // Iterates over a copy of the nearby-player list.
                foreach (Player p in new List<Player>(SharedSkills.PlayersNear(__instance.transform.position, 20f)))
                    GatheringSkills.GrantExp(p, AnimalHandling, 1f + lvl / 10f);
            }
            catch { }
        }

        private static void CarryPost(Player __instance, ref float __result)
        {
            // Each Packmaster level adds one unit of carry weight, and only for the local player.
            if (__instance == Me) __result += Lvl(Packmaster);
        }

        private static void CartMassPre(Vagon __instance, ref float __0)
        {
            try
            {
                if (Me != null && __instance.IsAttached(Me))
                    __0 *= Mathf.Max(0.05f, 1f - 0.008f * Lvl(Packmaster));
            }
            catch { }
        }

        private static bool Steering(Ship s)
        {
            return Me != null && s != null && Me.GetControlledShip() == s;
        }

        private static void SailForcePost(Ship __instance, ref Vector3 __result)
        {
            // Only the local player's steered ship gets the bonus: level 20 gives 1.5 times the
            // sail force.
            if (Steering(__instance)) __result *= 1f + 0.025f * Lvl(Sailing);
        }

        // Raise the backward force only for the ship's own update, then put it back.
        private static void ShipUpdatePre(Ship __instance, out float __state)
        {
            // -1 marks that nothing was changed. The postfix puts the saved value back, so the
            // boost never builds up across updates.
            __state = -1f;
            if (!Steering(__instance)) return;
            __state = __instance.m_backwardForce;
            __instance.m_backwardForce *= 1f + 0.025f * Lvl(Sailing);
        }

        private static void ShipUpdatePost(Ship __instance, float __state)
        {
            if (__state >= 0f) __instance.m_backwardForce = __state;
        }

        // Sailing also knows the hull a little: less hull taken while steering.
        private static void ShipDamagePre(WearNTear __instance, HitData __1)
        {
            try
            {
                if (__1 == null) return;
                Ship s = __instance.GetComponent<Ship>();
                // Applies only when the damaged piece is the ship the local player is steering;
                // from level 200 the damage is scaled to zero.
                if (Steering(s))
                    __1.ApplyModifier(Mathf.Max(0f, 1f - 0.005f * Lvl(Sailing))); // 0.5% a level
            }
            catch { }
        }

        private static void ExplorePre(Minimap __instance, Player __1, out float __state)
        {
            __state = -1f;
            try
            {
                // Because && binds tighter than ||, this returns when the local player is neither
                // steering nor standing on a ship.
                if (__1 == null || __1 != Me || __1.GetControlledShip() == null && __1.GetStandingOnShip() == null) return;
                __state = __instance.m_exploreRadius;
                // Level 10 widens the exploration radius by half for this update; ExplorePost
                // restores it.
                __instance.m_exploreRadius *= 1f + 0.05f * Lvl(Sailing);
            }
            catch { }
        }

        private static void ExplorePost(Minimap __instance, float __state)
        {
            // A negative state means ExplorePre changed nothing.
            if (__state >= 0f) __instance.m_exploreRadius = __state;
        }
    }
}
