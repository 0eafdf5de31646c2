using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Woodcutting and Mining (the game's own skills) with ZallaRex's EXP: 2 for a swing that hits a tree, stump or
// log (rock or ore), 5 more for each tree felled (chain reactions too), 15 for a rock or vein finished. Their
// bonuses: +0.2% chop/mining damage and -0.4% swing stamina per level, +2% wood and +1% ore per level, and the
// unlocks of ProfessionBonuses (hit bonuses, lucky drops, less tool wear from 25).
internal static class GatheringSkills
{
    private const Skills.SkillType Wood = Skills.SkillType.WoodCutting, Mine = Skills.SkillType.Pickaxes;
    private const string RpcName = "ZallaRex_GatherExp";

    // Set when the local player's current swing hits a tree or a rock; reset at each swing.
    internal static bool SwingHitTree, SwingHitRock;

    private static ZRoutedRpc _rpcOn;
    private static Player _feller;
    private static Vector3 _felledAt;
    /// <summary>
    /// -100 keeps the first felled tree outside the 20 s chain window.
    /// </summary>
    private static float _felledTime = -100f;

    // The hit being worked through on the tree or rock's owner, for the drops it makes.
    private struct Ctx
    {
        public HitData Hit;
        public MonoBehaviour Source;
        public ZNetView View;
        public bool Rocky;   // its drops held stone or ore
    }
    private static Ctx _ctx;

    internal static void Register()
    {
        if (!ZallarexSkills.On) return;
        ZallarexSkills.Manage(Wood);
        ZallarexSkills.Manage(Mine);
    }

    internal static void RegisterRpc()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // Registration happens once per ZRoutedRpc instance; a new instance registers again.
        if (rpc == null || ReferenceEquals(rpc, _rpcOn)) return;
        _rpcOn = rpc;
        // The receiver always grants to its own local player and ignores the sender.
        rpc.Register<int, float>(RpcName, (sender, type, amount) => ZallarexSkills.Grant(Player.m_localPlayer, (Skills.SkillType)type, amount));
    }

    // EXP to any player: the local one at once, another on their own machine.
    internal static void GrantExp(Player p, Skills.SkillType t, float amount)
    {
        if (p == null || amount <= 0f) return;
        if (p == Player.m_localPlayer) { ZallarexSkills.Grant(p, t, amount); return; }
        // A player with no user id (0) gets nothing.
        long peer = p.GetZDOID().UserID;
        if (ZRoutedRpc.instance != null && peer != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcName, (int)t, amount);
    }

    // Share of tool wear spared for the current swing: 0.5% per level from 25 on.
    internal static float SwingWearCut(Player p)
    {
        float cut = 0f;
        if (SwingHitTree) cut = WearCut(p, Wood);
        // A swing that hits both wood and stone takes the larger cut, not the sum.
        if (SwingHitRock) cut = Mathf.Max(cut, WearCut(p, Mine));
        return cut;
    }

    private static float WearCut(Player p, Skills.SkillType t)
    {
        float lvl = ZallarexSkills.Level(p, t);
        // Below 25 there is no cut. At 25 it is 12.5%, at 100 it is 50%, and it reaches 100% from
        // level 200.
        return lvl >= 25f ? Mathf.Clamp01(0.005f * lvl) : 0f;
    }

    internal static void Patch(Harmony h)
    {
        if (!ZallarexSkills.On) return;
        // Hit bonuses go on Damage, which runs on the attacker's side; EXP for felling and the
        // drop context go on the owner-side RPCs.
        foreach (Type t in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
            Hook(t, "Damage", new[] { typeof(HitData) }, nameof(HitPre), null);
        Hook(typeof(TreeBase), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, nameof(OwnerPre), nameof(OwnerPost));
        Hook(typeof(TreeLog), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, nameof(OwnerPre), nameof(OwnerPost));
        Hook(typeof(Destructible), "RPC_Damage", new[] { typeof(long), typeof(HitData) }, nameof(OwnerPre), nameof(OwnerPost));
        Hook(typeof(MineRock), "RPC_Hit", new[] { typeof(long), typeof(HitData), typeof(int) }, nameof(OwnerPre), nameof(OwnerPost));
        Hook(typeof(MineRock5), "RPC_Damage", new[] { typeof(long), typeof(HitData), typeof(int) }, nameof(OwnerPre), nameof(OwnerPost));
        Hook(typeof(DropTable), "GetDropList", Type.EmptyTypes, null, nameof(DropsPost));
        Hook(typeof(DropTable), "GetDropList", new[] { typeof(int) }, null, nameof(DropsPost));

        void Hook(Type t, string method, Type[] args, string prefix, string postfix)
        {
            try
            {
                var m = AccessTools.Method(t, method, args);
                // A missing method skips only that hook, and the rest still patch.
                if (m == null) { Plugin.Log.LogWarning($"Gathering skills: {t.Name}.{method} not found (game update?)"); return; }
                h.Patch(m, prefix != null ? new HarmonyMethod(typeof(GatheringSkills), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(GatheringSkills), postfix) : null);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Gathering skills ({t.Name}.{method}): {e.Message}"); }
        }
    }

    // The local player's swing lands on wood or stone: the hit bonuses, then EXP and stamina once per swing.
    private static void HitPre(MonoBehaviour __instance, HitData __0)
    {
        try
        {
            Player p = Player.m_localPlayer;
            if (p == null || __0 == null || __0.GetAttacker() != p) return;
            bool wood = Mage.MageFx.IsWoody(__instance as IDestructible);
            Skills.SkillType t = wood ? Wood : Mine;
            // The hit's skill must match the target kind and carry chop or pickaxe damage. A
            // pickaxe swing on a tree is ignored.
            if (__0.m_skill != t || (wood ? __0.m_damage.m_chop : __0.m_damage.m_pickaxe) <= 0f) return;
            float lvl = ZallarexSkills.Level(p, t);
            // The level is written into the hit so the owner's drop hook uses the swinger's level.
            __0.m_skillLevel = lvl;
            if (wood)
            {
                // At level 50, chop damage is multiplied by 1.1.
                __0.m_damage.m_chop *= 1f + 0.002f * lvl;
                ProfessionBonuses.OnWoodHit(__0, lvl);
            }
            else
            {
                __0.m_damage.m_pickaxe *= 1f + 0.002f * lvl;
                ProfessionBonuses.OnMineHit(__0, lvl);
            }
            // EXP and the stamina refund come once per swing, even when one swing hits several
            // targets.
            if (wood ? SwingHitTree : SwingHitRock) return;
            if (wood) SwingHitTree = true; else SwingHitRock = true;
            ZallarexSkills.Grant(p, t, 2f);
            // At level 50, 20% of the attack's stamina comes back; it is capped at 100% from level
            // 250.
            p.AddStamina(WeaponSkills.LastAttackStamina * Mathf.Clamp01(0.004f * lvl));
        }
        catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Gathering hit: " + e.Message); }
    }

    private static void OwnerPre(MonoBehaviour __instance, HitData __1, out Ctx __state)
    {
        // The outer context goes to Harmony's state and is restored in OwnerPost. This keeps
        // nested damage, such as a tree falling on another, on its own context.
        __state = _ctx;
        ZNetView view = __instance.GetComponent<ZNetView>();
        // An invalid view is stored as null, so OwnerPost can't mistake it for one this hit
        // destroyed.
        _ctx = new Ctx { Hit = __1, Source = __instance, View = view != null && view.IsValid() ? view : null };
    }

    // A tree felled or a rock finished by this hit (its view is gone): the bonus EXP to whoever did it.
    // A tree brought down by a falling one counts for the player who felled that one.
    private static void OwnerPost(MonoBehaviour __instance, HitData __1, Ctx __state)
    {
        // The outer context is restored first, so a return or throw below can't leave this hit's
        // context in place.
        Ctx mine = _ctx;
        _ctx = __state;
        try
        {
            // A view valid before the hit and invalid after it means this hit destroyed the
            // object.
            if (mine.View == null || mine.View.IsValid() || __1 == null) return;
            Player by = __1.GetAttacker() as Player;
            Vector3 at = __instance.transform.position;
            if (__instance is TreeBase)
            {
                // A tree knocked down by a falling one has no attacker. The last feller gets the
                // credit if that fell within 20 s and 60 m.
                if (by == null && __1.m_hitType == HitData.HitType.Tree && _feller != null
                    && Time.time - _felledTime < 20f && Vector3.Distance(at, _felledAt) < 60f) by = _feller;
                if (by == null) return;
                // The credited player becomes the feller, so a chain keeps crediting them.
                _feller = by;
                _felledAt = at;
                _felledTime = Time.time;
                GrantExp(by, Wood, 5f);
            }
            else if (__1.m_skill == Mine && (__instance is MineRock || __instance is MineRock5 || mine.Rocky)) GrantExp(by, Mine, 15f);
        }
        catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Gathering: " + e.Message); }
    }

    // Drops of a tree or rock hit by a gathering swing: more wood or ore by the swinger's level and luck.
    private static void DropsPost(List<GameObject> __result)
    {
        // Hit is set only between OwnerPre and OwnerPost, so drop lists built outside a gathering
        // hit are left alone.
        HitData hit = _ctx.Hit;
        if (hit == null || __result == null || __result.Count == 0) return;
        bool wood = hit.m_skill == Wood;
        if (!wood && hit.m_skill != Mine) return;
        try
        {
            // With wood at level 25 and a luck factor of 1, extra is 0.5: a 50% chance of one more
            // copy. At level 50 it is 1.0, exactly one more.
            float extra = (1f + (wood ? 0.02f : 0.01f) * hit.m_skillLevel) * ProfessionBonuses.LuckyDrops(hit, _ctx.Source) - 1f;
            // n is the original count, so added copies are never themselves multiplied.
            for (int i = 0, n = __result.Count; i < n; i++)
            {
                if (!Gathered(__result[i], wood)) continue;
                _ctx.Rocky |= !wood;
                // The whole part of extra gives that many copies, and the fraction gives one more
                // with that chance. A negative extra adds none.
                for (int k = Mathf.FloorToInt(extra) + (UnityEngine.Random.value < extra - Mathf.Floor(extra) ? 1 : 0); k > 0; k--)
                    __result.Add(__result[i]);
            }
        }
        catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Gathering drops: " + e.Message); }
    }

    // Wood from trees and logs; stone, ore, metal scrap and withered bone from rocks (not leather scraps).
    private static bool Gathered(GameObject item, bool wood)
    {
        // Items match by prefab name, and a null item matches nothing.
        string n = item != null ? item.name : "";
        return wood
            ? n.Contains("Wood") || n == "RoundLog" || n == "ElderBark"
            : n == "Stone" || n.EndsWith("Ore") || n.EndsWith("OreNew") || n.EndsWith("Scrap") || n == "WitheredBone"
              || n == "Obsidian" || n == "Grausten" || n == "BlackMarble";
    }
}
