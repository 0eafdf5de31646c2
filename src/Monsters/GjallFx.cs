/*
 * Turns the Gjall into a firestorm once its health drops below a configured share. Fired splits
 * fire shots into a scattered spread of smaller, weaker copies, and multiplies what its other
 * shots spawn on hit. Tick keeps a storm status in step with Storming. For fire weapons in its
 * inventory, Tick also pulls back the last attack time after each attack to raise the attack rate.
 * Private game fields are reached through Harmony field refs that stay null if a field is missing,
 * and each use checks for that.
 */
using UnityEngine;

namespace ZallaRex;


internal static class GjallStormFx
{
    private const string Prefab = "Gjall";

    // Set while the split shots are fired, so they do not split again.
    [System.ThreadStatic] private static bool _splitting;

    private static HarmonyLib.AccessTools.FieldRef<ItemDrop.ItemData, float> LastAttackRef()
    {
        try { return HarmonyLib.AccessTools.FieldRefAccess<ItemDrop.ItemData, float>("m_lastAttackTime"); }
        catch { return null; }
    }

    private static HarmonyLib.AccessTools.FieldRef<Projectile, int> ProjectileIntRef(string f)
    {
        try { return HarmonyLib.AccessTools.FieldRefAccess<Projectile, int>(f); }
        catch { return null; }
    }

    private static readonly HarmonyLib.AccessTools.FieldRef<ItemDrop.ItemData, float> LastAttack = LastAttackRef();
    private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, int> SpawnCount    = ProjectileIntRef("m_spawnCount");
    private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, int> RandomCount   = ProjectileIntRef("m_randomSpawnOnHitCount");

    /// <summary>
    /// Seen is the last attack time Tick has handled or written for one weapon.
    /// </summary>
    private sealed class State { public float Seen; }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, State>
        _seen = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, State>();

    // The one definition of his storming. Every firestorm consequence reads here, so the state
    // can only ever mean one thing in this library.
    internal static bool Storming(Character c)
    {
        // At 10000 max health and GjallStormHealth 50, the Gjall storms below 5000. Settings over
        // 100 clamp to 1, so any missing health counts.
        return c != null && !c.IsDead() && c.GetHealth() <
                   c.GetMaxHealth() * Mathf.Clamp01(MonsterAbilities.GjallStormHealth.Value / 100f);
    }

    private static bool IsGjall(Character c) => c != null && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject) == Prefab;

    // Fire shots split; the others multiply what they spawn on hit.
    internal static void Fired(Projectile proj, Character owner, Vector3 velocity, float hitNoise,
                               HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (_splitting || proj == null || !IsGjall(owner) || !Storming(owner))
        {
            return;
        }

        // The fire part of the hit is the tell.
        bool plasma = hitData != null && hitData.m_damage.m_fire > 0f;
        if (plasma)
        {
            if (!MonsterAbilities.GjallFirestorm.Value)
            {
                return;
            }

            // hitData is known to be non-null on this path, which Split relies on for Clone.
            Split(proj, owner, velocity, hitNoise, hitData, item, ammo);
            return;
        }

        if (!MonsterAbilities.GjallTickStorm.Value)
        {
            return;
        }

        // Clamped to 1..10, with 4 used when the setting is absent.
        int times = Mathf.Clamp(MonsterAbilities.GjallTickStormTimes?.Value ?? 4, 1, 10);
        if (proj.m_spawnOnHit != null && SpawnCount != null)
        {
            // A spawn count of 0 is first raised to 1, so with the default of 4, 0 becomes 4 and 2
            // becomes 8.
            SpawnCount(proj) = Mathf.Max(1, SpawnCount(proj)) * times;
        }

        if (RandomCount != null && RandomCount(proj) > 0)
        {
            RandomCount(proj) *= times;
        }
    }

    private static void Split(Projectile proj, Character owner, Vector3 velocity, float hitNoise,
                              HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Copies come from the registered prefab that matches the fired projectile's name; an
        // unknown name spawns nothing.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(proj.gameObject)) : null;
        if (prefab == null)
        {
            return;
        }

        int   n   = Mathf.Clamp(MonsterAbilities.GjallSplitCount.Value, 0, 12);
        // GjallSplitPct 40 gives each copy 0.4 of the original damage.
        float pct = Mathf.Max(0f, MonsterAbilities.GjallSplitPct.Value) / 100f;
        _splitting = true;
        try
        {
            for (int i = 0; i < n; i++)
            {
                // A plasma spread, not a second shot on top of the first: small scatter off a
                // perpendicular axis, and slightly smaller shots.
                Vector3 v = Quaternion.AngleAxis(Random.Range(-18f, 18f), Vector3.up)
                            * Quaternion.AngleAxis(Random.Range(-8f, 8f), Vector3.Cross(velocity, Vector3.up).normalized)
                            * velocity;
                GameObject g = Object.Instantiate(prefab, proj.transform.position, Quaternion.LookRotation(v));
                g.transform.localScale *= 0.6f;
                HitData d = hitData.Clone();
                d.m_damage.Modify(pct);
                g.GetComponent<Projectile>()?.Setup(owner, v, hitNoise, d, item, ammo);
            }
        }
        catch (System.Exception e)
        {
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo("Gjall Firestorm: " + e.Message);
            }
        }
        finally
        {
            _splitting = false;
        }
    }

    // Storm flag on and off, and a faster cadence for his fire weapons while storming.
    internal static void Tick(MonsterAI ai)
    {
        if (MonsterAbilities.GjallFirestorm == null)
        {
            return;
        }

        Character c = ai.GetComponent<Character>();
        if (!IsGjall(c) || c.IsDead())
        {
            return;
        }

        bool want = (MonsterAbilities.GjallFirestorm.Value || MonsterAbilities.GjallTickStorm.Value) && Storming(c);
        SEMan se   = c.GetSEMan();
        bool  have = se.HaveStatusEffect(SE_ZallaRex_GjallStorm.Hash);
        // Tick runs unthrottled; the status is only touched when want and have differ.
        if (want && !have)
        {
            se.AddStatusEffect(SE_ZallaRex_GjallStorm.Hash, true);
        }
        else if (!want && have)
        {
            se.RemoveStatusEffect(SE_ZallaRex_GjallStorm.Hash, true);
        }

        if (!want || !MonsterAbilities.GjallFirestorm.Value || LastAttack == null || !(c is Humanoid human)
            || human.GetInventory() == null)
        {
            return;
        }

        float rate = Mathf.Max(1f, MonsterAbilities.GjallFirestormRate.Value);
        foreach (ItemDrop.ItemData it in human.GetInventory().GetAllItems())
        {
            if (it?.m_shared == null || it.m_shared.m_damages.m_fire <= 0f)
            {
                continue;
            }

            // A weapon seen for the first time takes its current time as already handled, so an
            // attack made before tracking began is not pulled back.
            State st  = _seen.GetValue(it, k => new State { Seen = LastAttack(k) });
            float attackedAt = LastAttack(it);
            if (Mathf.Approximately(attackedAt, st.Seen))
            {
                continue;
            }

            // With an interval of 6 s at rate 3, the attack time moves back 4 s, so the interval
            // counted from it ends 2 s after the real attack. Rate is floored at 1, which shifts
            // nothing.
            float anchored = attackedAt - it.m_shared.m_aiAttackInterval * (1f - 1f / rate);
            LastAttack(it) = anchored;
            // Recording the rewritten time keeps the next Tick from treating it as a new attack
            // and pulling it back again.
            st.Seen        = anchored;
        }
    }
}
