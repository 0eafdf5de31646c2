/*
 * Adds Frozen Wrath to configured monsters: when one of them slams below a health threshold, Slam
 * lays a damaging frozen zone 3 units ahead of it through ElderPoolFx.Announce. Attack's private
 * character and weapon fields are read through Harmony field refs, and IsSlam decides what counts
 * as a slam by matching configured words against the weapon name and attack animation. Build logs
 * each configured monster's attacks and flags the ones IsSlam would match.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Frozen Wrath: when a configured monster slams below the health threshold, frozen ground is laid
// ahead of it, its damage a share of the slam's.
internal static class KallFx
{
    /// <summary>
    /// The field refs are null when a field cannot be found; Slam then returns at once or treats
    /// the weapon as missing.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackChar = Ref<Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = Ref<ItemDrop.ItemData>("m_weapon");

    private static AccessTools.FieldRef<Attack, T> Ref<T>(string f)
    {
        try { return AccessTools.FieldRefAccess<Attack, T>(f); }
        catch { return null; }
    }

    private static HashSet<string> _who;

    /// <summary>
    /// Built once from the config list, defaulting to FrozenKing_p3, trimmed and without blanks.
    /// </summary>
    private static HashSet<string> Who()
    {
        if (_who == null)
        {
            _who = new HashSet<string>();
            foreach (string m in (MonsterAbilities.KallMonsters?.Value ?? "FrozenKing_p3").Split(','))
                if (m.Trim().Length > 0) _who.Add(m.Trim());
        }
        return _who;
    }

    internal static void Build(System.Func<string, GameObject> find, Transform container)
    {
        foreach (string n in Who())
        {
            Humanoid h = find(n)?.GetComponent<Humanoid>();
            if (h?.m_defaultItems == null)
            {
                // A name that finds no Humanoid with default items is logged and skipped, not
                // treated as an error.
                Plugin.Log.LogInfo("Frozen Wrath: '" + n + "' not found (set 'Frozen Wrath: monsters' from the creature list).");
                continue;
            }
            var dump = new System.Collections.Generic.List<string>();
            foreach (GameObject it in h.m_defaultItems)
            {
                ItemDrop.ItemData.SharedData sd = it ? it.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (sd?.m_attack == null) continue;
                // Each line lists the item name and attack animation, with ", slam" appended when
                // IsSlam matches.
                dump.Add(it.name + " (" + sd.m_attack.m_attackAnimation
                    + (IsSlam(it.name, sd.m_attack.m_attackAnimation) ? ", slam" : "") + ")");
            }
            Plugin.Log.LogInfo("Frozen Wrath: " + n + " attacks: " + string.Join("; ", dump));
        }
    }

    internal static void Slam(Attack atk)
    {
        if (atk == null || MonsterAbilities.FrozenWrath == null || !MonsterAbilities.FrozenWrath.Value || AttackChar == null) return;
        Humanoid a = AttackChar(atk);
        if (a == null || a.IsPlayer() || a.IsDead() || !Who().Contains(Utils.GetPrefabName(a.gameObject))) return;

        ItemDrop.ItemData wpn = AttackWeapon != null ? AttackWeapon(atk) : null;
        // The item name is the drop prefab's name when there is one, otherwise the shared item
        // name.
        if (!IsSlam(wpn?.m_dropPrefab ? wpn.m_dropPrefab.name : wpn?.m_shared?.m_name, atk.m_attackAnimation)) return;
        ZNetView nv = a.GetComponent<ZNetView>();
        // Only the ZNetView owner lays the zone, so one slam makes one zone.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

        // Example: a threshold of 50 with 1000 max health fires only below 500 health; 100 or more
        // skips the check.
        if (MonsterAbilities.FrozenWrathHealth.Value < 100f
            && a.GetHealth() >= a.GetMaxHealth() * Mathf.Clamp01(MonsterAbilities.FrozenWrathHealth.Value / 100f)) return;

        // Example: 100 base damage, DamageMult 1.5 and FrozenWrathPct 40 give a 60-damage zone. A
        // missing weapon gives 0.
        float total = wpn?.m_shared != null ? wpn.m_shared.m_damages.GetTotalDamage() : 0f;
        float dmg = total * MonsterControl.DamageMult(a, total)
            * Mathf.Max(0f, MonsterAbilities.FrozenWrathPct.Value) / 100f;
        ElderPoolFx.Announce(a.transform.position + a.transform.forward * 3f,
            Mathf.Max(0.5f, MonsterAbilities.FrozenWrathRadius.Value),
            Mathf.Max(0.5f, MonsterAbilities.FrozenWrathTime.Value),
            dmg, a.GetZDOID(), 2);
    }

    private static string[] _words;

    private static bool IsSlam(string item, string anim)
    {
        if (_words == null)
        {
            var list = new List<string>();
            foreach (string w in (MonsterAbilities.KallSlamWords?.Value ?? "slam").Split(','))
                if (w.Trim().Length > 0) list.Add(w.Trim().ToLowerInvariant());
            _words = list.ToArray();
        }
        // Words match anywhere in "item anim", lowercased, so item FrozenKing_Slam with animation
        // attack matches the word slam.
        string s = ((item ?? "") + " " + (anim ?? "")).ToLowerInvariant();
        foreach (string w in _words) if (s.Contains(w)) return true;
        return false;
    }
}
