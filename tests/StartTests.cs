/*
 * Checks, from the start-up log and config folder left by the shared game fixture, that the
 * plug-in loaded with three classes and no load failure, and that Harmony patched the four game
 * methods it hooks.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void PluginLoadsBindsItsSettingsAndPatches()
    {
        string log = GameFixture.StartLog;
        Assert.Contains("Legacy of the Einherjar 0.1.37 loaded: 3 classes.", log);
        Assert.DoesNotContain("failed to load", log);
        // The empty suffix stands for the main config file, and the others are one file per class.
        foreach (string f in new[] { "", ".Warrior", ".Mage", ".Paladin" })
            Assert.True(File.Exists(Path.Combine(GameFixture.ConfigDir, "local.LegacyOfTheEinherjar" + f + ".cfg")), f);

        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Character.RPC_Damage", patched);
        Assert.Contains("Character.OnDeath", patched);
        Assert.Contains("Terminal.InitTerminal", patched);
        Assert.Contains("ObjectDB.Awake", patched);
    }
}
