using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI;

// Holding CTRL while hovering an equippable shows a second tooltip with the item of that kind the player is
// currently wearing, and how the numbers change if you switch — so you can tell at a glance whether a find is an
// upgrade, a sidegrade, or a trade-off.
//
// Clones the vanilla tooltip's first child (anything but our own box) rather than building one, so it looks like
// the game's own, and places it beside that tooltip, kept on screen.
//
// Keyed off the tooltip still being up and CTRL being held, so it needs no hook on UITooltip.Update.
// Local only: compares against the LOCAL player's worn gear.
internal static class GearCompare
{
    private const string BoxName = "ZallaRex_GearCompare";
    private static ItemDrop.ItemData _hovered;
    private static GameObject _box;
    private static ItemDrop.ItemData _shownHover;
    private static ItemDrop.ItemData _shownOther;
    private static Runner _runner;

    // The inventory hook records what the pointer is over; the runner decides what to do about it each frame.
    private static readonly FieldInfo FTooltip = AccessTools.Field(typeof(UITooltip), "m_tooltip");
    private static readonly Color Gain = new(0.45f, 1f, 0.35f);
    private static readonly Color Loss = new(1f, 0.4f, 0.35f);
    /// <summary>
    /// Starts far enough back that the frame gap test in Refresh fails until the first hover is
    /// recorded.
    /// </summary>
    private static int _hoverFrame = -10;
    private static readonly Vector3[] _mainCorners = new Vector3[4];
    private static readonly Vector3[] _boxCorners = new Vector3[4];

    internal static void Hovered(ItemDrop.ItemData item)
    {
        _hovered = item;
        _hoverFrame = Time.frameCount;

        // The runner is made on the first hover and kept across scene loads, so only one ever
        // exists.
        if (_runner == null)
        {
            var host = new GameObject("ZallaRex_GearCompareRunner");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _runner = host.AddComponent<Runner>();
        }
    }

    // Either CTRL key.
    private static bool CtrlHeld() =>
        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    // What the player has on for the hovered item's kind. Weapons compare against whatever weapon is equipped;
    // other kinds against the worn item of the same type, by name first when there is more than one candidate.
    // Anything else returns null — no tooltip.
    internal static ItemDrop.ItemData EquippedFor(Player p, ItemDrop.ItemData item)
    {
        if (p == null || item?.m_shared == null || item.m_equipped || !item.IsEquipable()) return null;
        var type = item.m_shared.m_itemType;
        var worn = new List<ItemDrop.ItemData>();
        foreach (var i in p.GetInventory().GetAllItems())
            if (i != null && i.m_equipped && i != item) worn.Add(i);

        if (IsWeapon(type))
        {
            ItemDrop.ItemData any = null;
            foreach (var i in worn)
                if (IsWeapon(i.m_shared.m_itemType) && (any == null || i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Misc)) any = i;
            return any;
        }

        var same = worn.FindAll(i => i.m_shared.m_itemType == type);
        if (same.Count == 0) return null;
        // A single Utility candidate still goes through the name and special-item checks below.
        if (same.Count == 1 && type != ItemDrop.ItemData.ItemType.Utility) return same[0];
        var byName = same.Find(i => i.m_shared.m_name == item.m_shared.m_name);
        if (byName != null) return byName;
        // Hovering a Demister or a Wishbone: other utility items are no fair comparison for them, and the
        // other way round.
        if (IsSpecialUtility(item)) return null;
        // Null when every worn utility item is a special one.
        return same.Find(i => !IsSpecialUtility(i));
    }

    private static bool IsWeapon(ItemDrop.ItemData.ItemType t) =>
        t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Bow
            || t == ItemDrop.ItemData.ItemType.Misc;

    private static bool IsSpecialUtility(ItemDrop.ItemData i)
    {
        var n = i?.m_shared?.m_name ?? "";
        return n == "$item_wishbone" || n == "$item_demister";
    }

    private struct Stat { public string Name; public float Value; public bool Percent, Neg, Flag; }

    // Everything a hovered item lets you compare: armour, damage and block power, plus the item's ZallaRex primary
    // and secondary stats.
    private static Dictionary<string, Stat> StatsOf(ItemDrop.ItemData item)
    {
        var m = new Dictionary<string, Stat>();
        if (item?.m_shared == null) return m;
        try
        {
            var armor = item.GetArmor();
            if (armor > 0f) m["_armor"] = new Stat { Name = "Armor", Value = armor };
            var dmg = item.GetDamage().GetTotalDamage();
            if (dmg > 0f) m["_damage"] = new Stat { Name = "Damage", Value = dmg };
            var block = item.GetBaseBlockPower();
            if (block > 0f) m["_block"] = new Stat { Name = "Block Armor", Value = block };
        }
        catch { }
        foreach (var kv in ZallarexLoot.StatsOf(item))
            m[kv.Key] = new Stat { Name = ZallarexLoot.StatName(kv.Key), Value = (m.TryGetValue(kv.Key, out var s) ? s.Value : 0f) + kv.Value };
        foreach (var (key, name, chance, pct) in ZallarexLoot.SecondaryOf(item))
        {
            var s = m.TryGetValue(key, out var e) ? e : new Stat { Name = name, Percent = pct, Neg = ZallarexLoot.IsNegative(key), Flag = ZallarexLoot.IsFlag(key) };
            // Non-flag chances from several entries with one key add up.
            s.Value = s.Flag ? 1f : s.Value + chance;   // a flag is either present or it isn't
            m[key] = s;
        }
        return m;
    }

    // One line per stat that differs between the hovered and the worn item, green when the number goes up,
    // red when it goes down.
    internal static string Changes(ItemDrop.ItemData hovered, ItemDrop.ItemData worn)
    {
        var now = StatsOf(hovered);
        var was = StatsOf(worn);
        // Keys from the hovered item come first, then those found only on the worn item.
        var keys = new List<string>(now.Keys);
        foreach (var k in was.Keys)
            if (!now.ContainsKey(k)) keys.Add(k);

        var sb = new StringBuilder();
        foreach (var key in keys)
        {
            // A side without the key gets a default Stat, so its Value counts as 0.
            now.TryGetValue(key, out var a);
            was.TryGetValue(key, out var b);
            // Name, Percent, Neg and Flag come from whichever side has the stat.
            var s = now.ContainsKey(key) ? a : b;
            var diff = a.Value - b.Value;
            // Differences below 0.05 are skipped, so rounding noise never shows up as a change.
            if (Mathf.Abs(diff) < 0.05f) continue;
            var up = diff > 0f;
            string line;
            if (s.Flag)
                line = (up ? "Gain " : "Lose ") + s.Name;
            else
            {
                // For a Neg stat the printed sign is the opposite of the difference, while the
                // colour still follows the raw difference.
                var sign = diff > 0f != s.Neg ? "+" : "-";
                // 2.46 prints "2.5" and 12.6 prints "13", but 12.6 percent keeps "12.6".
                var amount = Mathf.Abs(diff).ToString(s.Percent || Mathf.Abs(diff) < 10f ? "0.#" : "0");
                line = sign + amount + (s.Percent ? "%" : "") + " " + s.Name;
            }
            sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(up ? Gain : Loss)).Append('>').Append(line).Append("</color>\n");
        }
        return sb.Length != 0 ? sb.ToString() : "<color=#aaaaaa>No change to your stats</color>\n";
    }

    private static void Close()
    {
        if (_box != null) UnityEngine.Object.Destroy(_box);
        _box = null;
        _shownHover = null;
        _shownOther = null;
    }

    private static void Refresh()
    {
        var tip = FTooltip?.GetValue(null) as GameObject;
        var p = Player.m_localPlayer;
        // The hover has to have been recorded within the last two frames, so leaving the slot
        // closes the box even while the tooltip fades.
        if (tip == null || !tip.activeInHierarchy || p == null || Time.frameCount - _hoverFrame > 2 || !CtrlHeld())
        {
            Close();
            return;
        }

        var other = EquippedFor(p, _hovered);
        if (other == null)
        {
            Close();
            return;
        }

        RectTransform main = null;
        // The clone is also a child of the tooltip, so it is skipped when looking for the vanilla
        // content.
        for (var i = 0; i < tip.transform.childCount; i++)
        {
            var child = tip.transform.GetChild(i);
            if (child.name != BoxName)
            {
                main = child as RectTransform;
                break;
            }
        }
        if (main == null)
        {
            Close();
            return;
        }

        // A tooltip object other than the box's parent gets a fresh clone.
        if (_box == null || _box.transform.parent != tip.transform)
        {
            Close();
            _box = UnityEngine.Object.Instantiate(main.gameObject, tip.transform);
            _box.name = BoxName;
        }

        // The text is only rebuilt when the pair changes. The forced layout makes the new size
        // visible to Place in the same frame.
        if (_shownHover != _hovered || _shownOther != other)
        {
            SetText(_box.transform, "Topic", "<color=#aaaaaa><i>Equipped:</i></color> " + Localization.instance.Localize(other.m_shared.m_name));
            var text = "<b>If you switch:</b>\n" + Changes(_hovered, other) + "\n" + Localization.instance.Localize(other.GetTooltip(-1));
            SetText(_box.transform, "Text", text);
            _shownHover = _hovered;
            _shownOther = other;
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_box.transform);
        }
        Place(main, (RectTransform)_box.transform);
    }

    private static void SetText(Transform root, string child, string text)
    {
        var t = Find(root, child);
        var label = t != null ? t.GetComponent<TMP_Text>() : null;
        if (label != null) label.text = text;
    }

    private static Transform Find(Transform root, string name)
    {
        if (root.name == name) return root;
        for (var i = 0; i < root.childCount; i++)
        {
            var found = Find(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    // Beside the main tooltip on the side facing the screen centre, tops aligned, then pushed back on screen.
    private static void Place(RectTransform main, RectTransform box)
    {
        main.GetWorldCorners(_mainCorners);
        box.GetWorldCorners(_boxCorners);
        // Corner 0 is bottom-left and corner 2 is top-right. If the tooltip's centre is right of
        // screen centre, the box's right edge goes to the tooltip's left edge. Otherwise its left
        // edge goes to the tooltip's right edge.
        var dx = (_mainCorners[0].x + _mainCorners[2].x) * 0.5f > Screen.width * 0.5f ? _mainCorners[0].x - _boxCorners[2].x : _mainCorners[2].x - _boxCorners[0].x;
        var dy = _mainCorners[2].y - _boxCorners[2].y;
        box.position += new Vector3(dx, dy, 0f);

        box.GetWorldCorners(_boxCorners);
        // When the box overflows both sides, the left overflow wins, so the left edge stays
        // visible.
        var fx = _boxCorners[0].x < 0f ? -_boxCorners[0].x : _boxCorners[2].x > Screen.width ? Screen.width - _boxCorners[2].x : 0f;
        var fy = _boxCorners[0].y < 0f ? -_boxCorners[0].y : _boxCorners[2].y > Screen.height ? Screen.height - _boxCorners[2].y : 0f;
        if (fx != 0f || fy != 0f) box.position += new Vector3(fx, fy, 0f);
    }

    private sealed class Runner : MonoBehaviour
    {
        private void LateUpdate()
        {
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                // Any failure drops the box, so a half-built box is never left on screen.
                Close();
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Gear compare: " + e.Message);
            }
        }
    }
}
