using System.Linq;
using Host;
using UnityEngine;
using Xunit;

[Collection("game")]
public class MonsterAbilityTests
{
    const string M = "6 - Monsters";
    /// <summary>
    /// Elite affixes would change health and damage, so every spawn here turns the elite chance
    /// off.
    /// </summary>
    static readonly (string, string, string) NoElites = ("7 - Elites", "Elite chance (percent)", "0");

    /// <summary>
    /// The stars a monster in ring 2 gets come from this setting alone, once the biome and night
    /// bonuses are zeroed.
    /// </summary>
    static (string, string, string) Stars(int n) => (M, "Ring 2 levels", n.ToString());

    // A monster far from the player (ring 2), with the stars asked for.
    static Character Far(string prefab, int stars, float z = 0f)
    {
        // Mon.Spawn waits 0.1 s while the settings are still in place, so the level is rolled
        // before disposal puts the old values back.
        using (Mon.Set(Stars(stars), (M, "Biome bonus Meadows", "0"), (M, "Night bonus", "0"), NoElites))
            return Mon.Spawn(prefab, Mon.At(700f, z));
    }

    // A monster's shot fired straight down onto the ground beside the player.
    static void ShotLands(Character owner, string projectile, float damage)
    {
        // The shot starts 1 m beside the player and 1.5 m up, so a downward shot lands next to the
        // player, not on them.
        Vector3 at = World.Player.transform.position + new Vector3(1f, 1.5f, 0f);
        var hit = new HitData();
        hit.m_damage.m_blunt = damage;
        // The monster passed in is the shot's owner, so the ground effect follows the owner, not
        // the projectile prefab.
        Object.Instantiate(ZNetScene.instance.GetPrefab(projectile), at, Quaternion.identity).GetComponent<Projectile>()
            .Setup(owner, Vector3.down * 10f, -1f, hit, null, null);
    }

    // Auras and buffs: a hurt Troll heals 1% a second from 50% down, 2% below 25%, nothing above.
    [Theory]
    [InlineData(0.4f, 0.41f)]
    [InlineData(0.2f, 0.22f)]
    [InlineData(0.6f, 0.6f)]
    public void TrollRegeneratesWhenHurt(float from, float after)
    {
        Character troll = Far("Troll", 0);
        troll.SetHealth(troll.GetMaxHealth() * from);
        // At 1% a second, a Troll at 40% should read 41% after one second; at 20% and 2% a second,
        // 22%.
        Game.Wait(1f);
        Assert.Equal(after, troll.GetHealthPercentage(), 3);
        // The regen effect is expected exactly when health went up, so at 60% it must be absent.
        Assert.Equal(after > from, troll.GetSEMan().GetStatusEffects().Any(s => s.name == "ZallaRex_TrollRegen"));
        Mon.Remove(troll);
    }

    // On hits: a Ghost's landed hit from 10 stars chills the player, whose next swings are 20% slower; a weaker Ghost's doesn't.
    [Fact]
    public void GhostChillHitSlowsThePlayersAttacks()
    {
        Mon.Heal();
        Player p = World.Player;
        // The second Ghost is put 30 m further along z so the two spawns don't overlap.
        Character weak = Far("Ghost", 9), ghost = Far("Ghost", 10, 30f);
        // This baseline is taken before any chill, so the later ratio compares against an
        // unchilled swing.
        float normal = Swing(p);
        Mon.Hit(p, weak, 1f);
        Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), s => s.name == "ZallaRex_GhostChill");
        Mon.Hit(p, ghost, 1f);
        Assert.Contains(p.GetSEMan().GetStatusEffects(), s => s.name == "ZallaRex_GhostChill");
        // A 20% slower swing scales the animation to 0.8 of the baseline.
        Assert.Equal(normal * 0.8f, Swing(p), 3);
        Mon.Remove(weak, ghost);
        Mon.Done();
    }

    // Sap Fling: a 10-star Greydwarf a few meters off throws sap; the player it hits is Sapped, and the HUD shows it.
    [Fact]
    public void SapFlingShowsSappedOnTheHud()
    {
        Mon.Heal();
        Player p = World.Player;
        Character dwarf = Far("Greydwarf", 10);
        dwarf.m_runSpeed = dwarf.m_walkSpeed = 0f;   // it stays where it stands, in throwing range
        p.transform.position = dwarf.transform.position + new Vector3(0f, 0f, 10f);
        // The HUD is polled every 0.2 s for at most 40 rounds, about 8 s, for the first throw to
        // land.
        for (int i = 0; i < 40 && !Host.Screen.Dump().Contains("Sapped"); i++) Game.Wait(0.2f);
        Assert.Contains("StatusEffect(Clone) \"Sapped 5\"", Host.Screen.Dump());
        Mon.Remove(dwarf);
        Mon.Done();
    }

    // How much a swing scales the player's animation speed as it starts.
    static float Swing(Player p)
    {
        float before = p.m_animator.speed;
        p.StartAttack(null, false);
        Game.Wait(0.1f);
        float ratio = p.m_animator.speed / before;
        Game.Wait(0.6f);
        return ratio;
    }

    // Ground pools: the Elder's vine shot landing by the player leaves a poison pool that hurts 10% of the shot a second.
    [Fact]
    public void ElderShotLandingMakesAPoolThatHurts()
    {
        Mon.Heal();
        Player p = World.Player;
        Character elder = Far("gd_king", 0);
        ShotLands(elder, "gd_king_vines_projectile", 40f);
        Game.Wait(0.2f);
        Assert.NotNull(GameObject.Find("ZallaRex_PoisonPool"));
        // Heal cleared the food regen timer, so the next second's drop comes from the pool alone.
        float hp = p.GetHealth();
        Game.Wait(1f);
        // A 40 blunt shot makes a pool of 10% a second: 4 health lost over 1 s.
        Assert.Equal(hp - 4f, p.GetHealth(), 2);
        Mon.Remove(elder);
        Game.Wait(5f);
        Mon.Done();
    }

    // The other bosses' shots, among the attacks they fight with (here a tamed Lox): Moder's ice bolt bursts into an ice
    // storm, Yagluth's meteor leaves scorched earth; both hurt whoever stands in them.
    [Theory]
    [InlineData("Dragon", "ZallaRex_IceStorm")]
    [InlineData("GoblinKing", "ZallaRex_ScorchedEarth")]
    public void BossShotsLeaveTheirStorms(string prefab, string storm)
    {
        Mon.Heal();
        Player p = World.Player;
        // The Lox is 5 m from the boss along z and tamed, so the boss has something to fight.
        Character boss = Far(prefab, 0), lox = Far("Lox", 0, 5f);
        lox.SetTamed(true);
        // The Lox is topped up every 0.2 s so it survives; the search gives up after 100 rounds,
        // about 20 s.
        for (int i = 0; i < 100 && GameObject.Find(storm) == null; i++) { lox.SetHealth(lox.GetMaxHealth()); Game.Wait(0.2f); }
        // Both are removed before the player steps in, so any health lost afterwards comes from
        // the storm.
        Mon.Remove(boss, lox);
        GameObject found = GameObject.Find(storm);
        Assert.NotNull(found);
        p.transform.position = found.transform.position;
        float hp = p.GetHealth();
        Game.Wait(1.5f);
        Assert.True(p.GetHealth() < hp);
        Mon.Done();
        Game.Wait(15f);   // till the storms it left are gone
    }

    // Frost Patch (Hatchlings) and Tar Puddle (Tar Growths) from 10 stars: the ground they hit slows whoever stands in it.
    [Theory]
    [InlineData("Hatchling", 10, "ZallaRex_IcyGround")]
    [InlineData("BlobTar", 10, "ZallaRex_TarGround")]
    [InlineData("Hatchling", 9, null)]
    public void ShotsLayTheirGround(string prefab, int stars, string effect)
    {
        Mon.Heal();
        Character owner = Far(prefab, stars);
        // Both owners use the Hatchling's spit projectile, so only the owner decides which ground
        // appears.
        ShotLands(owner, "hatchling_spit_projectile", 10f);
        Game.Wait(0.6f);
        var ses = World.Player.GetSEMan().GetStatusEffects().Select(s => s.name).ToList();
        if (effect != null) Assert.Contains(effect, ses);
        else Assert.DoesNotContain(ses, s => s.Contains("Ground"));
        Mon.Remove(owner);
        Game.Wait(6f);
        Mon.Done();
    }
}
