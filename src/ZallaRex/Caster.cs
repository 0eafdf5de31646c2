/*
 * Turns slot key presses into skill casts. Each frame, Update handles the book key, checks that
 * the game should take input, and passes the first pressed slot's skill and a held-button probe to
 * Cast. Cast checks in turn: lock, ice encasement, tether channel, cooldown, open aim, global
 * cooldown and CanExecute. It then pays the cost, starts the shared global cooldown and the
 * animation, and runs the skill while its CastTicket is exposed as Current. A skill may call Defer
 * during Execute to keep the ticket open, and WatchOpenAim later cancels that ticket if its button
 * stays up past the grace without it closing.
 */
using System;
using UnityEngine;
using ZallaRex.UI;

namespace ZallaRex;

internal static class Caster
{
    /// <summary>
    /// Time of the last centre message; Msg drops any message within 0.6 s of it, so a key held
    /// across frames does not repeat the text.
    /// </summary>
    private static float _lastMessage;
    private static CastTicket _open;           // an aim still capturing its button hold
    private const float OpenTimeout = 120f;    // safety net only
    private const float ReleaseGrace = 0.5f;   // button up this long without the game's aim-end → it never fired

    /// <summary>
    /// Set only while the skill's Execute runs inside Cast and cleared in its finally, so Defer
    /// called outside that window returns null.
    /// </summary>
    internal static CastTicket Current { get; private set; }

    /// <summary>The running cast asks to keep its eitr, rooting and result until its own button:
    /// the recorded hold drives everything from here.</summary>
    internal static CastTicket Defer()
    {
        // Returns null when no cast is running or its ticket already closed, which leaves Cast's
        // normal commit path in charge.
        var t = Current; if (t == null || t.Closed) return null;
        t.MarkDeferred();
        // Storing the ticket makes Aiming true, which blocks every further cast until the ticket
        // closes or is released.
        _open = t;
        return t;
    }
    internal static void Release(CastTicket t)
    {
        // Clears only when the given ticket is the open one, so releasing an older ticket cannot
        // drop a newer aim.
        if (ReferenceEquals(_open, t)) _open = null;
    }
    private static void DropStaleAim(Player p)
    {
        if (_open == null) return;
        // Dropped when the aiming player is gone, is another player or is dead, or the aim has
        // been open over OpenTimeout.
        if (_open.Player == null || _open.Player != p || _open.Player.IsDead()
            || Time.time - _open.Started > OpenTimeout) _open = null;
    }
    internal static bool Aiming => _open != null && !_open.Closed;

    /// <summary>Close a deferred aim if its button is up but the game's aim-end never fired.</summary>
    private static void WatchOpenAim()
    {
        var t = _open; if (t == null) return;
        if (t.Closed) { _open = null; return; }
        bool held;
        // A probe that throws counts as the button being up.
        try { held = t.Held != null && t.Held(); } catch { held = false; }
        // ReleasedAt of -1 means held. For example, if the button goes up at 10.0 s, the first
        // frame records 10.0, frames before 10.5 s return, and the first frame at 10.5 s or later
        // cancels.
        if (held) { t.ReleasedAt = -1f; return; }
        if (t.ReleasedAt < 0f) { t.ReleasedAt = Time.time; return; }
        if (Time.time - t.ReleasedAt < ReleaseGrace) return;
        Plugin.Log.LogWarning($"{t.Skill?.Name}: the aimed cast never finished; cancelled and refunded");
        t.Cancel();
    }

    // one global cooldown shared by every skill
    private static float _gcdEnd;
    private static float _gcdTotal;
    internal static float GcdLeft => Mathf.Max(0f, _gcdEnd - Time.time);
    /// <summary>
    /// Returns 0 when the total is not positive, which avoids dividing by zero; a 1.5 s cooldown
    /// with 0.6 s left gives 0.4.
    /// </summary>
    internal static float GcdFraction => _gcdTotal <= 0f ? 0f : Mathf.Clamp01(GcdLeft / _gcdTotal);

    /// <summary>
    /// False when there is no usable local player, or when chat, console, menus, inventory, store,
    /// map, build selection, key capture or a focused text field is taking input.
    /// </summary>
    internal static bool GameTakesInput()
    {
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead() || p.InCutscene() || p.IsTeleporting()) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
            || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
        if (Minimap.IsOpen() || GameCamera.InFreeFly()) return false;
        if (ZallarexUI.CapturingKey) return false;
        if (Hud.IsPieceSelectionVisible() || Hud.InRadial() || Minimap.InTextInput()) return false;
        if (TypingInField()) return false; // build-menu search boxes etc.
        return true;
    }

    // an input field keeps "selected" after you click out of it, so require real focus
    internal static bool TypingInField()
    {
        try
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            if (go == null) return false;
            var tmp = go.GetComponent<TMPro.TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            var ui = go.GetComponent<UnityEngine.UI.InputField>();
            return ui != null && ui.isFocused;
        }
        catch { return false; }
    }

    internal static void Update()
    {
        LocalReset.Tick();
        WatchOpenAim();
        // The reset tick and aim watch run before this check, so they keep running even with no
        // local player.
        if (Player.m_localPlayer == null) return;

        // the book key opens/closes the book, rebindable
        if (!ZallarexUI.CapturingKey && !HudEdit.Active && (Chat.instance == null || !Chat.instance.HasFocus())
            && !Console.IsVisible() && !TextInput.IsVisible() && !TypingInField()
            && ZallarexConfig.BookKey.Value != KeyCode.None
            && BepInEx.UnityInput.Current.GetKeyDown(ZallarexConfig.BookKey.Value))
            ZallarexUI.ToggleBook();
        if (ZallarexUI.AnyWindowOpen || !GameTakesInput() || Progress.Current == null) return;

        // A configured 0 still scans one slot, and 25 scans 20.
        int slots = Mathf.Clamp(ZallarexConfig.SlotCount.Value, 1, 20);
        for (int i = 0; i < slots; i++)
        {
            if (!ZallarexConfig.SlotDown(i)) continue;
            // Copied so the closure captures this iteration's index rather than the shared loop
            // variable.
            int slot = i;
            Cast(Progress.SkillInSlot(slot), () => ZallarexConfig.SlotHeld(slot)); // the button press
            // Only the first pressed slot casts in a frame.
            return;
        }
    }

    private static void Msg(string text)
    {
        if (Time.time - _lastMessage < 0.6f) return;
        _lastMessage = Time.time;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
    }

    internal static void Cast(ZallarexSkill s, Func<bool> held)
    {
        var p = Player.m_localPlayer;
        if (p == null || s == null) return;
        // Passive skills are ignored without a message.
        if (s.IsPassive) return;
        if (s.Level <= 0)
        {
            Msg(s.FromTalent ? s.LockedText : $"{s.Name} unlocks at level {s.RequiredLevel}");
            return;
        }
        // While encased, the Cryofreeze skill breaks free instead of casting, and every other
        // skill only shows a message.
        if (Mage.Cryofreeze.Encased)
        {
            if (s is Mage.Mage_Cryofreeze) { Mage.Cryofreeze.BreakFree(); return; }
            Msg("<color=#7ec8ff>You're encased in ice</color>");
            return;
        }
        if (Mage.ArcTether.Channeling)
        {
            if (s is Mage.Mage_ArcTether) { Mage.ArcTether.End("", true); return; }   // toggle off
            Mage.ArcTether.End("", true);                                              // anything else steps aside
        }
        // The message rounds up, so 2.1 s left reads "ready in 3s".
        if (s.CooldownLeft > 0f)
        {
            Msg($"{s.Name} is ready in {Mathf.CeilToInt(s.CooldownLeft)}s");
            return;
        }
        DropStaleAim(p);           // a dead hold must not block the next cast
        if (Aiming) { Msg("Release or cancel your aim first"); return; }
        // Returns silently, with no message.
        if (GcdLeft > 0f) return; // still casting
        bool ok;
        // If CanExecute throws, the error is logged and the cast stops before any cost is paid.
        try { ok = s.CanExecute(); }
        catch (Exception e) { Plugin.Log.LogWarning($"{s.Name}: {e}"); return; }
        if (!ok) return;

        // Payment happens before Execute; if the resource is short, Cast returns first. Health
        // needs strictly more than the cost, so with health 20 and cost 20 the cast is refused.
        float cost = Balance.CastCost(s);
        switch (s._costType)
        {
            case CostType.Eitr:
                if (!p.HaveEitr(cost)) { Msg("<color=#7ec8ff>Not enough Eitr</color>"); Hud.instance?.EitrBarEmptyFlash(); return; }
                p.UseEitr(cost);
                break;
            case CostType.Stamina:
                if (!p.HaveStamina(cost)) { Msg("<color=#ffd56a>Not enough Stamina</color>"); Hud.instance?.StaminaBarEmptyFlash(); return; }
                p.UseStamina(cost);
                break;
            case CostType.Health:
                if (p.GetHealth() <= cost) { Msg("<color=#ff7a7a>Not enough Health</color>"); return; }
                p.UseHealth(cost);
                break;
        }
        // A missing or negative setting gives no global cooldown.
        float gcd = ZallarexConfig.GlobalCooldown != null ? Mathf.Max(0f, ZallarexConfig.GlobalCooldown.Value) : 0f;
        _gcdTotal = gcd; _gcdEnd = Time.time + gcd;
        string castAnim = s.Definition.CastAnim?.Value;
        // The custom animation is tried only when enabled and the skill names one, at a speed of
        // at least 0.1 (1 if no speed is given); if Play returns false, the default animation
        // plays.
        if (!(ZallarexConfig.CustomCastAnims.Value && !string.IsNullOrEmpty(castAnim)
              && CastAnims.Play(p, castAnim, s.Definition.CastAnimSpeed != null
                                ? Mathf.Max(0.1f, s.Definition.CastAnimSpeed()) : 1f)))
            ZallarexUtils.PlayAnimation(p, s.Definition.Animation);

        var t = new CastTicket(s, p, s._costType, cost, held);
        Current = t;
        bool threw = false;
        // A null probe becomes one that always reports released.
        try { s.Execute(held ?? (() => false)); }
        catch (Exception e) { threw = true; Plugin.Log.LogWarning($"{s.Name}: {e}"); }
        finally { Current = null; }

        // Commits only if the skill neither deferred nor closed the ticket itself; a deferred
        // ticket is left to its own button path.
        if (threw) t.Cancel();
        else if (!t.Deferred && !t.Closed) t.Commit();
    }

    /// <summary>Cast hooks: class bonuses, talent procs and set tracking</summary>
    internal static void RunCastHooks(CastTicket t)
    {
        // Each hook is wrapped on its own, so one that throws does not stop the others; affixes
        // run only for skills with a school and a known player.
        var s = t.Skill;
        // class bonuses before talent procs
        try { MagicBonuses.OnCast(s, t.Paid); } catch { }
        try { TalentProcs.OnCast(s, t.Paid); } catch { }
        // spells of a school feed the affixes
        if (!string.IsNullOrEmpty(s.School) && t.Player != null)
            try { Affixes.OnSpellCast(t.Player.transform.position); } catch { }
    }
}

// A slot key pressed with its modifier casts; the game's own hotbar key stays out of it.
[HarmonyLib.HarmonyPatch(typeof(Player), "UseHotbarItem")]
internal static class HotbarItemPatch
{
    /// <summary>
    /// Returning false skips the game's UseHotbarItem while the modifier is held.
    /// </summary>
    private static bool Prefix() => !ZallarexConfig.ModifierHeld();
}
