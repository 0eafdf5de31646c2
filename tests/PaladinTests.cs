using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZallaRex;
using ZallaRex.Paladin;
using Object = UnityEngine.Object;

// The Paladin's abilities, each cast from hotbar slot 1 (Alt+1) as a player casts it.
[Collection("game")]
public class PaladinTests : IDisposable
{
    static Player Me => World.Player;
    readonly List<Character> _spawned = new List<Character>();
    readonly bool _cheat = Terminal.m_cheat;

    // Paladin (chosen in the class menu) at level 60, with these talents submitted, rested and facing +z.
    public PaladinTests()
    {
        if (!Terminal.m_cheat) Game.Run("devcommands");
        if (Progress.Current?.Id != "paladin") { Game.Run("ZALLAREX_class_choice"); Game.Click("Paladin"); }
        Game.Run("zallarex_setlevel 60");
        Talents();
        Face(Vector3.forward);
    }

    public void Dispose()
    {
        foreach (Character c in _spawned) if (c) Object.Destroy(c.gameObject);
        PalActives.ClearAura();
        Talents();
        Me.GetSEMan().RemoveAllStatusEffects(true);
        Game.Wait(0.1f);
        if (Terminal.m_cheat != _cheat) Game.Run("devcommands");
    }

    // The talents as the tree's Submit saves them (full ranks), then everything ready and full.
    static void Talents(params string[] ids)
    {
        Progress.SaveTalents(Progress.Current, ids.ToDictionary(i => i, i => Progress.Current.GetTalent(i).MaxRank));
        Game.Run("zallarex_resetcooldowns");
        Game.Wait(0.6f);
        Me.Heal(1e4f, false);
        Me.AddEitr(1e4f);
    }

    static void Face(Vector3 dir)
    {
        Me.SetLookDir(dir);
        dir.y = 0f;
        Me.transform.rotation = Quaternion.LookRotation(dir);
        Game.Wait(0.05f);
    }

    // A monster of its own with plenty of health, this far ahead of the player (or at a given offset).
    Character Mob(string prefab, float ahead = 4f, Vector3? offset = null, float health = 1e5f)
    {
        var c = World.Spawn(prefab, Me.transform.position + (offset ?? Me.transform.forward * ahead)).GetComponent<Character>();
        c.SetMaxHealth(health);
        c.SetHealth(health);
        _spawned.Add(c);
        return c;
    }

    Player Ally(Vector3 offset)
    {
        var p = World.Spawn("Player", Me.transform.position + offset).GetComponent<Player>();
        _spawned.Add(p);
        return p;
    }

    static string Cast(PalSkill s)
    {
        Progress.SetSlot(Progress.Current, 0, s.Id);
        Game.Wait(1f);   // the global cooldown of the last cast
        Me.AddEitr(1e4f);
        return Game.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
    }

    static float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();

    static StatusEffect Se<T>(Character c) where T : StatusEffect => c.GetSEMan().GetStatusEffects().FirstOrDefault(e => e is T);

    [Fact]
    public void HolyLightHealsTheAllyUnderTheCrosshairElseYourself()
    {
        Me.SetHealth(10f);
        string seen = Cast(PalSkills.LayOnHands);
        Assert.Contains("[Text] Heal +", seen);
        Assert.True(Me.GetHealth() >= 10f + PalSkills.LayOnHands.Mine("heal"), seen);

        Player ally = Ally(Vector3.forward * 5f);
        ally.SetHealth(5f);
        Me.SetHealth(10f);
        Game.Run("zallarex_resetcooldowns");
        Cast(PalSkills.LayOnHands);
        Assert.Equal(ally.GetMaxHealth(), ally.GetHealth());
        Assert.Equal(10f, Me.GetHealth(), 1);
    }
}
