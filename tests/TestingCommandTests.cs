/*
 * Types the plug-in's testing commands into the console through Game.Run, which returns what the
 * command printed, and checks both the replies and the game state each command changes. The
 * commands cover forced weather and time of day, a range meter with rings, animation and sound
 * lists and playback, a staff report, a timed Eitr log and a probe of the UI under the mouse.
 * Tests that need cheat commands call Cheats first. All tests share one running game, so the tests
 * that move the player, spawn a creature or open a window put things back in finally blocks.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

// The testing commands (issue 23), typed into the console as the plug-in registers them.
[Collection("game")]
public class TestingCommandTests
{
    /// <summary>
    /// devcommands flips the cheat flag, so it is run only when cheats are off; running it every
    /// time would turn cheats off when an earlier test had left them on.
    /// </summary>
    static void Cheats() { if (!Terminal.m_cheat) Game.Run("devcommands"); }

    [Fact]
    public void WeatherAndTimeAreForcedForEveryoneAndReset()
    {
        Cheats();
        var env = EnvMan.instance;
        Assert.Contains("Usage: zallarex_weather", Game.Run("zallarex_weather"));
        Assert.Contains("Unknown weather. Choose from: Clear,", Game.Run("zallarex_weather Sunny"));
        // The weather name is matched without regard to case: thunderstorm sets ThunderStorm. A
        // name not on the list, such as Sunny, is refused with the list of choices.
        Assert.Contains("Weather set to ThunderStorm for everyone.", Game.Run("zallarex_weather thunderstorm"));
        Assert.Equal("ThunderStorm", env.m_forceEnv);
        Assert.Contains("Weather back to normal", Game.Run("zallarex_weather reset"));
        // After reset, m_forceEnv is back to the empty string.
        Assert.Equal("", env.m_forceEnv);

        // 1.5 lies outside the 0 to 1 day fraction and is refused. 0.25 then locks the clock, so
        // GetDayFraction returns exactly 0.25, and off clears m_debugTimeOfDay again.
        Assert.Contains("Give a number from 0 to 1", Game.Run("zallarex_time 1.5"));
        Assert.Contains("Time of day locked at 0.25 for everyone.", Game.Run("zallarex_time 0.25"));
        Assert.Equal(0.25f, env.GetDayFraction());
        Assert.Contains("Time of day back to normal", Game.Run("zallarex_time off"));
        Assert.False(env.m_debugTimeOfDay);
    }

    [Fact]
    public void RangeShowsTheDistanceUnderTheCrosshairWithRings()
    {
        Cheats();
        Player me = World.Player;
        // Position and look direction are saved so the finally block can put the player back for
        // the tests that follow.
        var (at, look) = (me.transform.position, me.GetLookDir());
        try
        {
            // On open ground the player looks down (1 in 5): the crosshair is on the ground 10 m ahead.
            me.transform.position = new Vector3(60f, ZoneSystem.instance.m_groundLevel, 60f);
            me.SetLookDir(new Vector3(0f, -0.2f, 1f));
            Assert.Contains("Range meter on", Game.Run("zallarex_range"));
            // The reading is found in the screen dump as a GUI label with one decimal place.
            Assert.Contains("[gui] \"10.0 m\"", Host.Screen.Dump());

            Assert.Contains("Rings at 5, 10, 20, 30 and 40 m are on", Game.Run("zallarex_range rings"));
            // The meter is a scene object named ZallaRex_RangeMeter, with a LineRenderer per ring;
            // five enabled renderers match the five announced distances.
            var rings = GameObject.Find("ZallaRex_RangeMeter").GetComponentsInChildren<LineRenderer>();
            Assert.Equal(5, rings.Count(r => r.enabled));
            // A short wait lets the rings be laid round the player before their points are read.
            // The fifth ring's first point must lie 40 m from the player's position raised 0.15 m,
            // to two decimals.
            Game.Wait(0.05f);
            Assert.Equal(40f, Vector3.Distance(rings[4].GetPosition(0), me.transform.position + Vector3.up * 0.15f), 2);   // round the player
            // Running rings a second time turns them all off again.
            Game.Run("zallarex_range rings");
            Assert.DoesNotContain(rings, r => r.enabled);

            Assert.Contains("Range meter off.", Game.Run("zallarex_range"));
            // Once the meter is off, no GUI label is left in the dump.
            Assert.DoesNotContain("[gui]", Host.Screen.Dump());
        }
        finally { me.transform.position = at; me.SetLookDir(look); }
    }

    [Fact]
    public void AnimsListsAMonstersAnimationsOrTheCastAnimations()
    {
        Cheats();
        // The wolf is spawned for the monster listing to find. The Lox line shows the reply when
        // no such creature is within 60 m.
        var wolf = World.Spawn("Wolf");
        try
        {
            string monster = Game.Run("zallarex_anims Wolf");
            Assert.Contains("Animations for Wolf", monster);
            Assert.Contains("Attack Wolf_attack: animation 'attack'", monster);
            Assert.Contains("No 'Lox' within 60 m. Spawn one first (spawn Lox).", Game.Run("zallarex_anims Lox"));
            // With no name given, the command lists the cast animations instead of a monster's.
            string cast = Game.Run("zallarex_anims");
            Assert.Contains("animations (your character's male/female version is used):", cast);
            Assert.Contains("MagicAttackOmni01", cast);
        }
        finally { Object.Destroy(wolf); }
    }

    [Fact]
    public void AnimPlaysACastAnimationOnTheCharacter()
    {
        Assert.Contains("Usage: zallarex_anim <name> [speed]", Game.Run("zallarex_anim"));
        Assert.Contains("No animation called Nope", Game.Run("zallarex_anim Nope"));
        var animator = World.Player.GetComponentInChildren<Animator>();
        // The animator's state hash on layer 0, taken before and after, shows that the cast
        // animation started; on success the command prints nothing.
        int before = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        Assert.Equal("", Game.Run("zallarex_anim MagicAttackOmni01 2", 0.05f).Trim());
        Assert.NotEqual(before, animator.GetCurrentAnimatorStateInfo(0).fullPathHash);
        // The wait lets the cast play out before the next test uses the character.
        Game.Wait(3f);
    }

    [Fact]
    public void SoundsListsNamesAndSoundPlaysOne()
    {
        string all = Game.Run("zallarex_sounds");
        // With no filter, the list counts the names containing sfx_.
        Assert.Matches("\\d+ names matching \"sfx_\"", all);
        Assert.Contains("sfx_fire_loop", Game.Run("zallarex_sounds fire_loop"));
        Assert.Contains("Nothing matches \"nosuchsound\".", Game.Run("zallarex_sounds nosuchsound"));

        Assert.Contains("Usage: zallarex_sound <name>", Game.Run("zallarex_sound"));
        Assert.Contains("nosuchsound: not found", Game.Run("zallarex_sound nosuchsound"));
        // A sound that plays prints nothing; it is then found as a playing AudioSource within 2 m
        // of the player.
        Assert.Equal("", Game.Run("zallarex_sound sfx_fire_loop").Trim());
        Vector3 at = World.Player.transform.position;
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying && Vector3.Distance(a.transform.position, at) < 2f);
    }

    [Fact]
    public void StaffcheckReportsWhatTheLightningStaffFires()
    {
        Cheats();
        string s = Game.Run("zallarex_staffcheck");
        Assert.Contains("Lightning staff now fires: stafflightning_projectile", s);
        Assert.Contains("Every projectile with \"eikthyr\" in its name:", s);
    }

    [Fact]
    public void EitrlogPrintsASummaryAtTheEndOrWhenStopped()
    {
        Cheats();
        Assert.Contains("Logging Eitr for 5 s.", Game.Run("zallarex_eitrlog 5"));
        // Game.Wait returns what was printed while it waited. 5.2 s covers the 5 s log plus a
        // margin for its summary.
        string s = Game.Wait(5.2f);
        Assert.Contains("Eitr log, 5 s:", s);
        Assert.Contains("Spent 0 in 0 payments", s);
        Assert.Contains("Eitr log done", s);

        // A log started with no number and stopped right after reports a 1 s summary. A second
        // stop finds no log running and prints nothing.
        Game.Run("zallarex_eitrlog");
        Assert.Contains("Eitr log, 1 s:", Game.Run("zallarex_eitrlog stop"));
        Assert.Equal("", Game.Run("zallarex_eitrlog stop").Trim());
    }

    [Fact]
    public void UiprobeLogsWhatIsUnderTheMouseForAWhile()
    {
        // The class choice window gives a known button to hover over; the finally block closes it
        // with its X button.
        Game.Run("ZALLAREX_class_choice");
        try
        {
            var corners = new Vector3[4];
            ((RectTransform)GameObject.Find("ZallaRex_ClassChoice").transform.Find("Classes/mage/Choose")).GetWorldCorners(corners);
            Loop.Mouse((corners[0] + corners[2]) * 0.5f);
            string s = Game.Run("zallarex_uiprobe 1");
            Assert.Contains("Logging UI under the mouse for 1 s", s);
            // The search starts at the probe's first report, so the button path is looked for only
            // in what the probe logged.
            Assert.Contains("mage/Choose", s.Substring(s.IndexOf("UI under mouse: ")));
            Game.Wait(1f);
            Loop.Mouse(Vector2.zero);
            // Once the 1 s has run out and the mouse has left the button, no further reports are
            // printed.
            Assert.DoesNotContain("UI under mouse", Game.Wait(0.2f));
        }
        finally { Game.Click("X"); }
    }
}
