using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.UI;

/// The class menu: every class side by side with its emblem, what it uses, its three paths and their
/// roles, its description, and a button with its name that makes it the character's class. With "Class
/// choice is permanent" on, a character that has a class is asked to confirm first.
internal sealed class ClassChoiceWindow : MonoBehaviour
{
    /// <summary>
    /// W and H are the panel size. Three columns take 3*310 + 2*20 = 970 of the 1040 width.
    /// </summary>
    const float W = 1040f, H = 660f, ColW = 310f, ColGap = 20f, ColTop = 118f, ColH = 470f;

    /// <summary>
    /// _content holds only the class columns, so Rebuild can clear them without touching the title,
    /// close button or note.
    /// </summary>
    RectTransform _rt, _content;
    TextMeshProUGUI _note;

    internal bool IsOpen => gameObject.activeSelf;

    internal static ClassChoiceWindow Create(RectTransform root)
    {
        var panel = ZallarexUI.Img(root, "ZallaRex_ClassChoice", Skin.White, new Color(0.047f, 0.059f, 0.078f, 0.98f), true);
        ZallarexUI.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(W, H));
        BookWindow.Border(panel.rectTransform, new Color(0.75f, 0.5f, 0.2f), 2f);
        var w = panel.gameObject.AddComponent<ClassChoiceWindow>();
        w._rt = panel.rectTransform;

        var title = ZallarexUI.Text(w._rt, "Title", "CHOOSE YOUR PATH", 30f, Skin.Gold, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold;
        ZallarexUI.At(title.rectTransform, 0f, 26f, W, 40f);
        var sub = ZallarexUI.Text(w._rt, "Subtitle", "Legacy of the Einherjar", 16f, Skin.Dim, TextAlignmentOptions.Center);
        ZallarexUI.At(sub.rectTransform, 0f, 68f, W, 24f);

        // The close button shows the text X only when the first close sprite is missing; otherwise
        // ApplyStates puts the art on it.
        var close = ZallarexUI.MakeButton(w._rt, "Close", Skin.CloseArt[0] == null ? "X" : null, w.Close, 20f);
        ZallarexUI.At((RectTransform)close.transform, W - 58f, 18f, 40f, 40f);
        ZallarexUI.ApplyStates(close, Skin.CloseArt);

        // The holder spans the whole panel, so column positions are panel coordinates.
        w._content = ZallarexUI.At(ZallarexUI.Rect("Classes", w._rt), 0f, 0f, W, H);
        w._note = ZallarexUI.Text(w._rt, "Note", "", 15f, Skin.Dim, TextAlignmentOptions.Center);
        ZallarexUI.At(w._note.rectTransform, 30f, H - 46f, W - 60f, 30f);
        panel.gameObject.SetActive(false);
        return w;
    }

    internal void Open()
    {
        gameObject.SetActive(true);
        // The window is moved to the front first, then the tooltip after it, so tips still draw
        // above the window.
        transform.SetAsLastSibling();
        ZallarexUI.Tip?.transform.SetAsLastSibling();
        Rebuild();
    }

    internal void Close()
    {
        // The confirm dialog is closed along with the window, so a pending question doesn't stay
        // up once the window is gone.
        ZallarexUI.Confirm?.Close();
        gameObject.SetActive(false);
        ZallarexUI.Tip?.Hide();
    }

    internal void Rebuild()
    {
        foreach (Transform t in _content) Destroy(t.gameObject);
        var current = Progress.Current;
        int n = Classes.All.Count;
        // Centres the row of columns: with 3 classes, (1040 - 930 - 40) / 2 = 35, so the columns
        // start at 35, 365 and 695.
        float x = (W - n * ColW - (n - 1) * ColGap) / 2f;
        foreach (var c in Classes.All)
        {
            Column(c, x, c == current);
            x += ColW + ColGap;
        }
        // A missing setting counts as off. This note ignores cheats, while Choose skips the
        // confirmation when cheats are on.
        bool permanent = ZallarexConfig.PermanentClass != null && ZallarexConfig.PermanentClass.Value;
        _note.text = permanent
            ? "Choose carefully: once chosen, your class is yours for good."
            : "You can change your class later; each class keeps its own level, talents and hotbar.";
    }

    void Column(ZallarexClass c, float x, bool current)
    {
        var col = BookWindow.Panel(_content, c.Id, x, ColTop, ColW, ColH);
        if (current) BookWindow.Border(col, Skin.Gold, 2f);
        Color color = ZallarexConfig.ClassColor(c);

        Sprite emblem = Skin.HudEmblem(c);
        if (emblem != null)
        {
            var icon = ZallarexUI.Img(col, "Emblem", emblem, Color.white);
            // Centres the 96-wide emblem in the column: (310 - 96) / 2 = 107.
            ZallarexUI.At(icon.rectTransform, (ColW - 96f) / 2f, 14f, 96f, 96f);
            icon.preserveAspect = true;
        }
        var name = ZallarexUI.Text(col, "Name", c.Name, 26f, color, TextAlignmentOptions.Center);
        name.fontStyle = FontStyles.Bold;
        ZallarexUI.At(name.rectTransform, 10f, 114f, ColW - 20f, 34f);
        long xp = Progress.Xp(c);
        // The current class reads "your class". Other classes show their level only once they have
        // more than 0 XP; otherwise just the resource.
        string line = "Uses " + c.Resource + (current ? "  ·  <color=#ffd56a>your class</color>" : xp > 0 ? $"  ·  Level {Progress.Level(c)}" : "");
        ZallarexUI.At(ZallarexUI.Text(col, "Resource", line, 15f, Skin.Dim, TextAlignmentOptions.Center).rectTransform, 10f, 148f, ColW - 20f, 22f);

        var sb = new System.Text.StringBuilder();
        // TreeNames is indexed by the TreeRoles position, so it must be at least as long. An empty
        // role leaves just the path name.
        for (int i = 0; i < c.TreeRoles.Length; i++)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append("<color=#ffd56a>").Append(c.TreeNames[i]).Append("</color>");
            if (!string.IsNullOrEmpty(c.TreeRoles[i])) sb.Append("  <color=#bfb59e>").Append(c.TreeRoles[i]).Append("</color>");
        }
        var roles = ZallarexUI.Text(col, "Roles", sb.ToString(), 15f, Skin.TextColor, TextAlignmentOptions.TopLeft);
        ZallarexUI.At(roles.rectTransform, 18f, 180f, ColW - 36f, 74f);
        // Text shrinks between 15 and 11 to fit the fixed 74-high box; the description below does
        // the same in 140.
        roles.enableAutoSizing = true; roles.fontSizeMin = 11f; roles.fontSizeMax = 15f;

        var text = ZallarexUI.Text(col, "Description", c.Description, 15f, Skin.TextColor, TextAlignmentOptions.TopLeft);
        ZallarexUI.At(text.rectTransform, 18f, 262f, ColW - 36f, 140f);
        text.enableAutoSizing = true; text.fontSizeMin = 11f; text.fontSizeMax = 15f;

        var choose = ZallarexUI.MakeButton(col, "Choose", c.Name, () => Choose(c), 20f);
        ZallarexUI.At((RectTransform)choose.transform, 30f, ColH - 58f, ColW - 60f, 44f);
        // The current class's button is disabled, and Choose also returns early for it.
        choose.interactable = !current;
        choose.gameObject.AddComponent<HoverTip>().Text = () => current ? "Your class." : "Walk the path of the " + c.Name + ".";
    }

    void Choose(ZallarexClass c)
    {
        if (c == null || c == Progress.Current) return;
        // When a change isn't allowed, the window is closed and reopened through OpenClassChoice
        // instead of changing the class.
        if (!ZallarexUI.CanChangeClass()) { Close(); ZallarexUI.OpenClassChoice(); return; }
        // With cheats on, or with no confirm dialog available, the class is taken at once.
        bool permanent = ZallarexConfig.PermanentClass != null && ZallarexConfig.PermanentClass.Value && !Terminal.m_cheat;
        if (!permanent || ZallarexUI.Confirm == null) { Take(c); return; }
        ZallarexUI.Confirm.Show("Become a " + c.Name + "?", "Your class choice is permanent: this character stays a " + c.Name + ".", c.Name, () => Take(c));
    }

    void Take(ZallarexClass c)
    {
        // Closing first hides the window, its confirm dialog and the tip before the class changes.
        Close();
        Progress.SetClass(c);
    }
}
