/*
 * Lets Cultist monsters put a shield on the most wounded nearby Ulv, and defines the bark skin
 * status effects plus the ApplyDamage patch that runs monster damage handlers in a fixed order.
 * DarkWardFx keeps per-AI state in a weak table, so each entry goes away with its AI. The patch
 * prefix runs the other Before and Hit handlers first and BarkSkinFx.Before last, then hands its
 * result to BarkSkinFx.After in the postfix through Harmony state.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex;

internal static class DarkWardFx
{
    internal static int Hash;

    internal static void Tick(MonsterAI ai)
    {
        if (Hash == 0 || MonsterAbilities.DarkWard == null || !MonsterAbilities.DarkWard.Value) return;
        // State is created once per AI. Whether the prefab is Cultist is cached, and the first
        // attempt waits a random 2–5 s so that several cultists do not act together.
        var s = _state.GetValue(ai, k => new State { Cultist = Utils.GetPrefabName(k.gameObject) == "Cultist", Next = Time.time + Random.Range(2f, 5f) });
        if (!s.Cultist || Time.time < s.Next) return;
        var follower = ai.GetComponent<Character>();
        if (follower == null || follower.IsDead() || follower.InAttack() || follower.IsStaggering() || follower.IsTamed()) return;
        // Below the configured star level, the check is retried after 5 s.
        if (MonsterControl.Stars(follower) < MonsterAbilities.DarkWardLevel.Value) { s.Next = Time.time + 5f; return; }
        if (ai.GetTargetCreature() == null) return;
        Character warg = null;
        // Starting at 2, above any health share up to full, lets any eligible Ulv in range be
        // picked. The Ulv with the lowest health share wins.
        float lowest = 2f;
        float range = Mathf.Max(1f, MonsterAbilities.DarkWardRange.Value);
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsTamed()) continue;
            if (Utils.GetPrefabName(c.gameObject) != "Ulv") continue;
            if (Vector3.Distance(c.transform.position, follower.transform.position) > range) continue;
            if (c.GetSEMan().HaveStatusEffect(Hash)) continue;
            float h = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
            if (h < lowest) { lowest = h; warg = c; }
        }
        if (warg == null) { s.Next = Time.time + 1f; return; }
        s.Next = Time.time + Mathf.Max(1f, MonsterAbilities.DarkWardCooldown.Value);
        // The shield size is a percentage of the Ulv's maximum health. For example, 600 maximum
        // health at 20 percent gives 120.
        float amount = warg.GetMaxHealth() * Mathf.Max(0f, MonsterAbilities.DarkWardPct.Value) / 100f;
        SkillEffects.Shield(warg, Hash, amount, Mathf.Max(1f, MonsterAbilities.DarkWardTime.Value));
        try
        {
            var package = new ZPackage(); package.Write(15);
            package.Write(warg.GetCenterPoint()); package.Write(0.8f); package.Write(new Vector3(0.4f, 0.2f, 0.7f));
            Paladin.PalVisuals.SendPackage(package);
        }
        catch { }
    }

    private sealed class State { public bool Cultist; public float Next; }
    private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
}

public class SE_ZallaRex_BarkSkin : SE_Stats, IZallarexLabel
{
    public static readonly int Hash = SEName.GetStableHashCode();
    public const string SEName = "ZallaRex_BarkSkin";
    // Percent shaved off incoming damage.
    public float Cut;

    public string Label => $"-{Cut:0.#}%";
    public override string GetIconText() => Label;
    public override string GetTooltipString() => $"{Title}: takes {Cut:0.#}% less damage";
    protected virtual string Title => "Bark Skin";
}

public class SE_ZallaRex_AncientBarkSkin : SE_ZallaRex_BarkSkin
{
    /// <summary>
    /// The new keyword hides the base Hash and SEName, so this is a separate status effect with its
    /// own hash.
    /// </summary>
    public new static readonly int Hash = SEName.GetStableHashCode();
    public new const string SEName = "ZallaRex_AncientBarkSkin";
    protected override string Title => "Ancient Bark Skin";
}

// Applied after every other reducer.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class BarkSkinPatch
{
    /// <summary>
    /// __state starts at -1 and keeps that value if BarkSkinFx.Before throws. It is passed on to
    /// the postfix.
    /// </summary>
    private static void Prefix(Character __instance, HitData __0, out float __state)
    {
        __state = -1f;
        try { ThickSkullFx.Before(__instance, __0); } catch { }
        try { CorrosionMonsterFx.Before(__instance, __0); } catch { }
        try { TrampleFx.Hit(__instance, __0); } catch { }
        try { HiveMindFx.Hit(__instance, __0); } catch { }
        try { BroodGuardFx.Before(__instance, __0); } catch { }
        try { DvergrFx.Before(__instance, __0); } catch { }
        try { QueenFx.Before(__instance, __0); } catch { }
        try { MorgenFx.Before(__instance, __0); } catch { }
        try { GlacialArmorFx.Before(__instance, __0); } catch { }
        try { KrigenFx.Before(__instance, __0); } catch { }
        try { __state = BarkSkinFx.Before(__instance, __0); } catch { }
    }

    private static void Postfix(Character __instance, float __state)
    {
        try { BarkSkinFx.After(__instance, __state); } catch { }
    }
}
