/*
 * Gives the Seeker Queen two court effects. Tick runs only for her prefab and at most once a
 * second; it puts a short Pheromones status on seekers in range. That status writes an end time
 * into each seeker's ZDO, which Damage and Speed read back as multipliers. When her health falls
 * below a set share, her owner summons guards once and marks them in their ZDOs. Every peer then
 * counts marked guards near her to toggle the Royal Guard status, and Before cuts her damage taken
 * while that status holds.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex;

// The Seeker Queen's court. Pheromones briefly pump the seekers near her, and she calls her guard when hurt.
internal static class QueenFx
{
    private const string Queen = "SeekerQueen";

    /// <summary>
    /// ZDO keys: the pheromone end time in ZNet seconds, whether the call has fired, and the mark
    /// on summoned guards.
    /// </summary>
    internal static readonly int ZdoUntil = "ZallaRex_PheromoneUntil".GetStableHashCode();
    private static readonly int    ZdoCalled = "ZallaRex_GuardCalled".GetStableHashCode();
    private static readonly int    ZdoGuard = "ZallaRex_RoyalGuard".GetStableHashCode();
    /// <summary>
    /// Reflected BaseAI method; the call site uses ?. so a missing method just skips alerting the
    /// guards.
    /// </summary>
    private static readonly MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");

    private static HashSet<string> _who;

    /// <summary>
    /// Uses the same trimmed, comma-split, built-once name set as DvergrFx.Is, with its own cache.
    /// </summary>
    private static bool IsSeeker(Character c)
    {
        if (c == null || c.IsPlayer()) { return false; }
        if (_who == null)
        {
            _who = new HashSet<string>();
            foreach (string s in (MonsterAbilities.PheromoneMonsters?.Value ?? "Seeker").Split(','))
            {
                if (s.Trim().Length > 0) { _who.Add(s.Trim()); }
            }
        }
        return _is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
    }

    private sealed class State { public float Next; }
    private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();

    private static readonly ConditionalWeakTable<Character, object> _is = new ConditionalWeakTable<Character, object>();

    private static readonly object Yes = new object();
    private static readonly object No = new object();

    private static bool Boosted(Character c)
    {
        if (MonsterAbilities.Pheromones == null || !MonsterAbilities.Pheromones.Value || !IsSeeker(c) || ZNet.instance == null) { return false; }
        ZNetView v = c.GetComponent<ZNetView>(); ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
        return z != null && z.GetFloat(ZdoUntil, 0f) > (float)ZNet.instance.GetTimeSeconds();
    }

    internal static float Damage(Character attacker, Character target, HitData hit)
    {
        // PheromoneDamage 20 gives 1.2; Speed works the same way from PheromoneAttack, and both
        // give 1 once the stamp has passed.
        return Boosted(attacker) ? 1f + Mathf.Max(0f, MonsterAbilities.PheromoneDamage.Value) / 100f : 1f;
    }

    internal static float Speed(Character c)
    {
        return Boosted(c) ? 1f + Mathf.Max(0f, MonsterAbilities.PheromoneAttack.Value) / 100f : 1f;
    }

    private static void Ring(Vector3 at, float size)
    {
        try { ZPackage p = new ZPackage(); p.Write(15); p.Write(at + Vector3.up * 0.2f); p.Write(size); p.Write(new Vector3(0.75f, 0.4f, 0.95f)); PalVisuals.SendPackage(p); } catch { }
    }

    // Pheromone flag + Royal Guard call. Once a second, only for the Queen.
    internal static void Tick(MonsterAI ai)
    {
        if (Utils.GetPrefabName(ai.gameObject) != Queen) { return; }
        // State is keyed by the AI component, so each Queen has her own throttle.
        State st = _state.GetValue(ai, _ => new State());
        if (Time.time < st.Next) { return; }
        st.Next = Time.time + 1f;

        Character q = ai.GetComponent<Character>();
        if (q == null || q.IsDead()) { return; }
        ZNetView v = q.GetComponent<ZNetView>(); ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;

        if (MonsterAbilities.Pheromones.Value)
        {
            float r = Mathf.Max(1f, MonsterAbilities.PheromoneRange.Value);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsTamed() || !IsSeeker(c)) { continue; }
                if (Vector3.Distance(c.transform.position, q.transform.position) > r) { continue; }
                try
                {
                    // Re-adding the status each second keeps it alive while a seeker stays in
                    // range; once the seeker leaves, it runs out on its own timer.
                    c.GetSEMan().AddStatusEffect(SE_ZallaRex_Pheromones.Hash, true);
                }
                catch { }
            }
        }

        // Royal Guard: she calls her soldiers when she is hurt.
        if (!MonsterAbilities.RoyalGuard.Value || z == null) { return; }

        // her own call, read back through the ZDO
        float frac = q.GetHealth() / Mathf.Max(1f, q.GetMaxHealth());
        // The called flag is read from the ZDO rather than kept locally, so a new owner sees a
        // call that was already made.
        bool owner = v.IsOwner(); bool called = z.GetBool(ZdoCalled);
        if (owner && called && frac >= 0.99f) { z.Set(ZdoCalled, false); called = false; } // back above the line resets the call, so a second emergency works
        // RoyalGuardHealth 50 calls the guard below half health. The call then stays spent until
        // she heals to 99%, after which it can fire again.
        if (owner && !called && frac < Mathf.Clamp01(MonsterAbilities.RoyalGuardHealth.Value / 100f))
        {
            z.Set(ZdoCalled, true); Call(q);
        }

        // the shield reads on every peer, not only the owner
        int near = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c == q) { continue; }
            ZNetView cv = c.GetComponent<ZNetView>();
            if (cv == null || !cv.IsValid() || !cv.GetZDO().GetBool(ZdoGuard)) { continue; }
            // Any living character carrying the guard mark within 60 m counts, whichever peer
            // spawned it.
            if (Vector3.Distance(c.transform.position, q.transform.position) > 60f) { continue; }
            near++;
        }
        SEMan se = q.GetSEMan(); bool have = se.HaveStatusEffect(SE_ZallaRex_RoyalGuard.Hash);
        // One guard is enough; the status changes only when the count moves to or from zero.
        if (near > 0 && !have) { se.AddStatusEffect(SE_ZallaRex_RoyalGuard.Hash, true); }
        else if (near == 0 && have) { se.RemoveStatusEffect(SE_ZallaRex_RoyalGuard.Hash, true); }
    }

    private static void Call(Character q)
    {
        Ring(q.transform.position, 3f);
        // Seekers come first in the loop, then SeekerBrute soldiers; the counts are clamped to 12
        // and 6.
        int seekers   = Mathf.Clamp(MonsterAbilities.RoyalGuardSeekers.Value, 0, 12);
        int  soldiers = Mathf.Clamp(MonsterAbilities.RoyalGuardSoldiers.Value, 0, 6);
        int total    = seekers + soldiers;
        for (int i = 0; i < total; i++)
        {
            string pref    = i < seekers ? "Seeker" : "SeekerBrute";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pref) : null;
            if (prefab == null) { continue; }
            // Spawns sit evenly on a 7 m circle, offset by half a step: with 4 guards the angles
            // are 45°, 135°, 225° and 315°. A total of 0 skips the loop.
            float   a   = (i + 0.5f) / total * Mathf.PI * 2f;
            Vector3 pos = q.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 7f + Vector3.up * 0.5f;
            try
            {
                GameObject g = Object.Instantiate(prefab, pos, Quaternion.LookRotation(q.transform.position - pos));
                // This mark is what the guard count in Tick looks for.
                g.GetComponent<ZNetView>()?.GetZDO()?.Set(ZdoGuard, true);
                BaseAI ba = g.GetComponent<BaseAI>();
                if (ba != null) { MAlert?.Invoke(ba, new object[] { true }); }
                Ring(pos, 1.2f);
            }
            catch (System.Exception e) { if (Plugin.DebugLog.Value) { Plugin.Log.LogInfo("Royal Guard: " + e.Message); } }
        }
    }

    // Royal Guard: the Queen takes less damage while her guard is near.
    internal static void Before(Character c, HitData hit)
    {
        if (c == null || c.IsPlayer() || hit == null || MonsterAbilities.RoyalGuard == null || !MonsterAbilities.RoyalGuard.Value) { return; }
        if (!c.GetSEMan().HaveStatusEffect(SE_ZallaRex_RoyalGuard.Hash) || Utils.GetPrefabName(c.gameObject) != Queen) { return; }
        // RoyalGuardCut 40 scales the hit by 0.6; values over 100 clamp to a full cut.
        hit.m_damage.Modify(1f - Mathf.Clamp01(MonsterAbilities.RoyalGuardCut.Value / 100f));
    }
}
