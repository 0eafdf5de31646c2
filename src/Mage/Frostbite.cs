/*
 * Keeps a list of timed bites, one per target, and turns each into frost damage that lands a
 * little at a time, then fires shards at nearby enemies when a bitten target dies. Afflict records
 * the bite, applies the debuff and sends a package carrying the target's id and lifetime; Show is
 * the matching step that builds a FrostbiteFx on a character from such an id. Tick runs from the
 * UpdateFood postfix for the local player only. It delivers bites on schedule and calls Burst on a
 * death. Burst queues the shards and Fire launches them from a coroutine. Shards are marked with
 * FrostbiteShard so the Projectile.OnHit prefix can pass their hits to ShardHit, which may start a
 * new bite through Afflict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using UnityEngine.Rendering;
using ZallaRex.Paladin;

using System.Linq;
using ZallaRex;

namespace ZallaRex.Mage
{
    // Frostbite (Talents): the Ice line's spell, apart from the skill tree. "MR_FrostbiteSpell".
    // The target is bitten with the Cold a little at a time over the spell's duration; when it dies,
    // shards burst out across the enemies nearby.
    internal static class Frostbite
    {
        internal const string TalentId = "MR_FrostbiteSpell";

        internal static int Hash;
        internal static void Register() { Hash = SkillEffects.Debuff("frostbitespell", "Frostbite", "dmg_frost"); }
        /// <summary>
        /// Rounds to whole seconds and never returns less than 1: 4.4 gives 4, and 0.2 gives 1.
        /// </summary>
        internal static int Ticks(float seconds) { return Mathf.Max(1, Mathf.RoundToInt(seconds)); }
        // How often a bite lands; "frostbitetick" shortens it, one percent a point.
        internal static float Every { get { return Mathf.Clamp(1f - Talents.Stat("frostbitetick") / 100f, 0.1f, 1f); } }
        /// <summary>
        /// A stat of 20 makes Every 0.8, so 5 seconds gives 5 / 0.8 = 6.25, rounded to 6 bites. The
        /// clamp keeps bites at most ten per second.
        /// </summary>
        internal static int Hits(float seconds) { return Mathf.Max(1, Mathf.RoundToInt(Ticks(seconds) / Every)); }
        /// <summary>
        /// Takes the configured count, or 10 without the skill instance, and adds the talent bonus.
        /// The result is never negative, and zero makes Burst fire nothing.
        /// </summary>
        internal static int ShardCount { get { return Mathf.Max(0, (Mage_Frostbite.Instance != null ? Mage_Frostbite.Instance.Shards.Value : 10) + Mathf.RoundToInt(Talents.Stat("frostbiteshards"))); } }
        /// <summary>
        /// Takes the configured radius, or 10 m without the skill instance, and adds the talent
        /// bonus. The result is at least 1 m.
        /// </summary>
        internal static float ShardRange { get { return Mathf.Max(1f, (Mage_Frostbite.Instance != null ? Mage_Frostbite.Instance.ShardRadius.Value : 10f) + Talents.Stat("frostbiteradius")); } }

        // "frostbitespread": this chance that each shard is another Frostbite, its own hold.
        internal static float SpreadPct { get { return Mathf.Max(0f, Talents.Stat("frostbitespread")); } }

        // One bite: the total spread out over the duration; the ramp can skew it toward the end instead
        // of level.
        internal static float HitDamage(float total, int i, int n, int seconds)
        {
            // Bite i of n is weighted from 1 up to ramp, and the weights are divided by their sum
            // n(1+ramp)/2, so the bites always add up to total. With total 100, n 4 and ramp 3 the
            // bites are 12.5, 20.8, 29.2 and 37.5.
            float ramp = Mathf.Max(1f, Mage_Frostbite.Instance != null ? Mage_Frostbite.Instance.Ramp.Value : 3f);
            // When the duration is a single second the bites are level.
            if (seconds <= 1) return total / Mathf.Max(1, n);
            float t = n <= 1 ? 0f : i / (n - 1f);
            return total * (1f + (ramp - 1f) * t) / (Mathf.Max(1, n) * (1f + ramp) / 2f);
        }

        // The shards are a part of one Ice Shards bolt, in damage and in the Mage Power they owe.
        internal static float ShardPart { get { return Mathf.Max(0f, Mage_Frostbite.Instance != null ? Mage_Frostbite.Instance.ShardPct.Value : 25f) / 100f; } }
        internal static float ShardDamage()
        {
            // If the Ice Shards skill is not found, a base of 10 is used. Otherwise its value is
            // taken at its level, or at level 1 if it is unlearned.
            ZallarexSkill ice = MageClass.Def?.GetSkill("Mage_IceShards");
            if (ice == null) return 10f * ShardPart;
            return ZallarexUtils.CalculateSkillValue(ice, Mathf.Max(1, ice.Level)) * ShardPart;
        }

        internal static void Afflict(Player p, Character target, float total, float seconds)
        {
            // Only one bite is kept per target. A recast restarts the schedule, and any bites not
            // yet landed from the old one are dropped.
            Bites.RemoveAll((Bite b) => b.Target == target);
            int ticks = Ticks(seconds);
            // Every is captured here, so a later change to the talent doesn't shift this bite.
            // LastAt holds a position that Burst can use after the target is gone.
            Bites.Add(new Bite { Target = target, Id = target.GetZDOID(), LastAt = target.GetCenterPoint(), Start = Time.time, Total = total, Ticks = ticks, Every = Every, Hits = Hits(seconds) });
            // The debuff outlasts the last bite by half a second.
            SkillEffects.Debuff(target, Hash, ticks + 0.5f);
            Announce(target.GetZDOID(), ticks + 0.5f);
            MageFx.Impact("StaffIceShards", target.GetCenterPoint(), 0.9f, false);
            SpellSounds.Play("zallarex_frozenpath", target.GetCenterPoint(), 0.8f, 1.1f, 40f);
        }

        // Runs from the local player's UpdateFood; a bite whose target dies bursts its shards if the
        // player is near enough.
        internal static void Tick(Player p)
        {
            // The loop walks backwards so that RemoveAt doesn't skip the next entry.
            for (int i = Bites.Count - 1; i >= 0; i--)
            {
                Bite b = Bites[i];
                // The death check comes before the other checks. Shards burst only if the local
                // player is alive and within 80 m of the target's last known position.
                if (Died(b)) { Bites.RemoveAt(i); if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, b.LastAt) < 80f) Burst(p, b.LastAt, b.Target); continue; }
                // The reference is lost, but Died did not find the target dead, so the bite is
                // dropped without a burst.
                if (b.Target == null) { Bites.RemoveAt(i); continue; }
                b.LastAt = b.Target.GetCenterPoint();
                // After the last bite the entry is kept until 2.5 s past the duration, so a death
                // in that window still bursts.
                if (b.Done >= b.Hits) { if (Time.time > b.Start + b.Ticks + 2.5f) Bites.RemoveAt(i); continue; }
                // Bite number Done (counting from zero) is due at Start + (Done+1)·Every, and a
                // single Tick lands at most one bite per target.
                if (Time.time < b.Start + (b.Done + 1) * b.Every) continue;
                float dmg = HitDamage(b.Total, b.Done, b.Hits, b.Ticks);
                // The Mage Power share this bite owes is its part of the total.
                float mine = SpellPower.Share("Mage_Frostbite") * dmg / Mathf.Max(1f, b.Total);
                MageSkill.SpellHit(b.Target, MageSkill.NewHit(b.Target, 0f, dmg, 0f, 0f, 0f), mine, "Mage_Frostbite");
                b.Done++;
            }
        }
        /// <summary>
        /// While the reference is live, the target counts as dead if it is dead or has no health.
        /// Once the reference is lost, it counts as dead when its ZDO is gone. Any exception counts
        /// as not dead.
        /// </summary>
        private static bool Died(Bite b) { try { return b.Target != null ? b.Target.IsDead() || b.Target.GetHealth() <= 0f : ZDOMan.instance != null && !b.Id.IsNone() && ZDOMan.instance.GetZDO(b.Id) == null; } catch { return false; } }

        // On death the shards burst out, shared among the enemies nearby.
        private static void Burst(Player p, Vector3 at, Character dead)
        {
            MageFx.ElementBlast(at, Ice);
            SpellSounds.Play("zallarex_ice_impact", at, 1f, 0.8f, 50f);
            int count = ShardCount;
            float range = ShardRange;
            List<Character> near = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && c != dead && !c.IsDead() && MageSkill.IsEnemy(c) && Vector3.Distance(c.transform.position, at) <= range + c.GetRadius()) near.Add(c);
            if (count <= 0 || near.Count == 0) return;
            int[] given = new int[near.Count];
            // Every enemy gets an even share first. The leftover shards then go one each to
            // randomly chosen enemies, using a Fisher–Yates shuffle. With 10 shards and 4 enemies
            // the result is 3, 3, 2, 2.
            for (int i = 0; i < given.Length; i++) given[i] = count / near.Count;
            List<int> pick = new List<int>();
            for (int i = 0; i < near.Count; i++) pick.Add(i);
            for (int i = pick.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); int t = pick[i]; pick[i] = pick[j]; pick[j] = t; }
            for (int i = 0; i < count % near.Count; i++) given[pick[i]]++;
            // The queue takes one shard per enemy per round, so the volleys alternate: for 3, 3,
            // 2, 2 the order is A B C D A B C D A B.
            List<Character> queue = new List<Character>();
            bool any = true;
            while (any)
            {
                any = false;
                for (int i = 0; i < near.Count; i++) if (given[i] > 0) { queue.Add(near[i]); given[i]--; any = true; }
            }
            // Shard damage is computed once, when the burst happens.
            Plugin.Instance.StartCoroutine(Fire(p, at, queue, ShardDamage()));
        }

        private static IEnumerator Fire(Player p, Vector3 at, List<Character> queue, float dmg)
        {
            Vector3 from = at + Vector3.up * 1.2f;
            // Each shard owes the Ice Shards power share scaled by the same fraction as its
            // damage.
            float share = SpellPower.Share("Mage_IceShards") * ShardPart;
            foreach (Character c in queue)
            {
                // If the player is gone the volley stops; dead or missing targets are skipped.
                if (p == null) break;
                if (c == null || c.IsDead()) continue;
                // If the target sits at the firing point, the shard is sent straight down.
                Vector3 dir = (c.GetCenterPoint() - from).normalized; if (dir.sqrMagnitude < 0.01f) dir = Vector3.down;
                HitData hit = new HitData(); hit.m_damage.m_frost = dmg;
                // When MageFx.Fire returns false, the damage and the spread roll are applied here
                // directly. Otherwise the spawned object carries FrostbiteShard, and the OnHit
                // patch makes the roll.
                if (!MageFx.Fire(p, "StaffIceShards", from + dir * 0.4f, dir, 40f, hit, null, MageFx.IceAqua, Vector3.Distance(from, c.GetCenterPoint()) + 6f, share, true, "zallarex_ice_impact", "zallarex_ice_impact", 0.35f, 0.8f, go => go.AddComponent<FrostbiteShard>()))
                {
                    MageSkill.SpellHit(c, MageSkill.NewHit(c, 0f, dmg, 0f, 0f, 0.5f), share, "Mage_IceShards");
                    ShardHit(p, c);
                }
                // Shards leave 0.05 s apart, so ten of them take about half a second.
                yield return new WaitForSeconds(0.05f);
            }
        }

        // One shard struck: "frostbitespread" chance that it becomes another Frostbite, as strong as one.
        internal static void ShardHit(Player p, Character c)
        {
            float chance = SpreadPct;
            Mage_Frostbite skill = Mage_Frostbite.Instance;
            if (chance <= 0f || skill == null || p == null || c == null || c.IsDead() || !MageSkill.IsEnemy(c)) return;
            // The chance is in percent: at 25, a roll below 25 out of 100 succeeds.
            if (UnityEngine.Random.value * 100f >= chance) return;
            // A spread bite is as strong as a cast at the skill's current level and lasts at least
            // one second.
            Afflict(p, c, ZallarexUtils.CalculateSkillValue(skill, -1), Mathf.Max(1f, skill.Duration.Value));
        }

        private static void Announce(ZDOID id, float ttl)
        {
            // Failures are only logged when debug logging is on.
            try { ZPackage pkg = new ZPackage(); pkg.Write(57); pkg.Write(id); pkg.Write(ttl); PalVisuals.SendPackage(pkg); }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Frostbite sync: " + ex.Message); }
        }
        internal static void Show(ZDOID id, float ttl)
        {
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null) return;
                // Any existing effect on the character is replaced rather than stacked.
                Transform old = c.transform.Find("ZallaRex_Frostbite");
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                GameObject fx = new GameObject("ZallaRex_Frostbite");
                fx.transform.SetParent(c.transform, false);
                fx.AddComponent<FrostbiteFx>().Init(c, ttl);
            }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Frostbite show: " + ex.Message); }
        }

        internal static readonly Color Ice = new Color(0.62f, 0.88f, 1f);
        private static readonly List<Bite> Bites = new List<Bite>();
        private sealed class Bite { public Character Target; public ZDOID Id; public Vector3 LastAt; public float Start, Total, Every; public int Ticks, Hits, Done; }
    }

    // Ice crystals spreading over the target: billboards ("pal_mote.png"), tinted pale blue, that grow
    // until the spell runs out.
    internal sealed class FrostbiteFx : MonoBehaviour
    {
        private float _ttl;
        private float _age;
        private float _next;
        private Vector3 _center;
        private Vector3 _extent;
        private Material _mat;
        private Light _light;
        private readonly List<Crystal> _crystals = new List<Crystal>();
        private const int Most = 48;
        private sealed class Crystal { public Transform T; public float Born, Size; }

        internal void Init(Character c, float ttl)
        {
            // The lifetime is at least one second.
            _ttl = Mathf.Max(1f, ttl);
            // The fallback box is a cube twice the character's radius, at least 0.5 m. The
            // collider's bounds replace it when one is found.
            Bounds b = new Bounds(c.GetCenterPoint(), Vector3.one * Mathf.Max(0.5f, c.GetRadius() * 2f));
            Collider col = c.GetComponent<Collider>();
            if (col == null) col = c.GetComponentInChildren<Collider>();
            if (col != null) b = col.bounds;
            // The world-space bounds are brought into the character's local space by dividing by
            // its lossy scale. The factor 0.95 keeps the crystals just inside.
            _center = c.transform.InverseTransformPoint(b.center);
            Vector3 ls = c.transform.lossyScale;
            _extent = new Vector3(b.extents.x / Mathf.Max(0.01f, ls.x), b.extents.y / Mathf.Max(0.01f, ls.y), b.extents.z / Mathf.Max(0.01f, ls.z)) * 0.95f;
            _mat = PalVisuals.TintedGlowMaterial("pal_mote.png", Frostbite.Ice);
            GameObject lo = new GameObject("ZallaRex_FrostbiteLight"); lo.transform.SetParent(base.transform, false); lo.transform.localPosition = _center;
            _light = PalVisuals.AddLight(lo, 3f, 0f); _light.color = Frostbite.Ice;
            for (int i = 0; i < 4; i++) Add();
            // Fx.Kill is a backstop 1.5 s after the lifetime ends; Update already destroys the
            // effect once the 1.2 s fade ends.
            Fx.Kill(base.gameObject, _ttl + 1.5f);
        }

        private void Add()
        {
            if (_crystals.Count >= Most || _mat == null) return;
            GameObject q = PalVisuals.Quad("frost", _mat, base.transform);
            q.AddComponent<Billboard>();
            // A point on the unit sphere, scaled by the extent, lies on the surface of an
            // ellipsoid fitted to the body. Flattening y keeps crystals off the top and bottom.
            Vector3 p = UnityEngine.Random.onUnitSphere; p.y *= 0.9f;
            q.transform.localPosition = _center + Vector3.Scale(p, _extent);
            _crystals.Add(new Crystal { T = q.transform, Born = _age, Size = UnityEngine.Random.Range(0.6f, 1.2f) });
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float u = Mathf.Clamp01(_age / _ttl);
            // The gap between new crystals shrinks from 0.5 s to 0.12 s as the spell runs on, and
            // no crystals are added after the lifetime ends.
            if (_age < _ttl && _age >= _next) { _next = _age + Mathf.Lerp(0.5f, 0.12f, u); Add(); }
            // After the lifetime ends, the crystals and the light fade to nothing over 1.2 s.
            float fade = _age > _ttl ? Mathf.Clamp01(1f - (_age - _ttl) / 1.2f) : 1f;
            foreach (Crystal c in _crystals)
            {
                if (c.T == null) continue;
                float grow = Mathf.Clamp01((_age - c.Born) / 0.6f);
                // Each crystal grows in over 0.6 s, and all of them swell from 0.12 to 0.4 times
                // their size as the spell runs on.
                c.T.localScale = Vector3.one * c.Size * Mathf.Lerp(0.12f, 0.4f, u) * grow * fade;
            }
            if (_light != null) _light.intensity = Mathf.Lerp(0.2f, 1.6f, u) * fade;
            if (fade <= 0f) UnityEngine.Object.Destroy(base.gameObject);
        }
    }


    // Marks the crystals the spell hurls, so a hit from one can spread another Frostbite.
    internal sealed class FrostbiteShard : MonoBehaviour { }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class FrostbiteShardHitPatch
    {
        private static void Prefix(Projectile __instance, Collider __0)
        {
            try
            {
                // Only projectiles marked as Frostbite shards get through here.
                if (__instance == null || __0 == null || __instance.GetComponent<FrostbiteShard>() == null) return;
                Character c = __0.GetComponentInParent<Character>();
                // The spread roll is always credited to the local player.
                if (c != null) Frostbite.ShardHit(Player.m_localPlayer, c);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FrostbiteTickPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's own update drives its bites.
            if (__instance != Player.m_localPlayer) return;
            try { Frostbite.Tick(__instance); }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Frostbite: " + ex.Message); }
        }
    }
}
