/*
 * Defines the Arc Tether skill entry: its config values, unlock rule, targeting, cooldown start
 * and tooltip, while ArcTether runs the channel itself. CanExecute finds the enemy under the
 * crosshair and stores it in _target, and Execute takes that target to call ArcTether.Begin, so
 * Execute relies on CanExecute having just run. The constructor stores the object in the static
 * Instance, which ArcTether reads for the range, the tick interval and the damage and drain
 * curves. ArcTether calls Ended when the channel stops, so the cooldown runs from the end of the
 * channel.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex.Mage;

public sealed class Mage_ArcTether : MageSkill
{
	public const string InternalName = "Mage_ArcTether";

	/// <summary>
	/// Set by the constructor, so it holds the most recently built skill.
	/// </summary>
	internal static Mage_ArcTether Instance;

	internal readonly ConfigEntry<float> Range;

	internal readonly ConfigEntry<float> StartDps;

	internal readonly ConfigEntry<float> Growth;

	internal readonly ConfigEntry<float> MostTimes;

	internal readonly ConfigEntry<float> StartDrain;

	internal readonly ConfigEntry<float> DrainGrowth;

	internal readonly ConfigEntry<float> Tick;

	/// <summary>
	/// Passes the target from CanExecute to Execute; Execute clears it so a stale target isn't used
	/// again.
	/// </summary>
	private Character _target;

	public override int MaxLevel => 1;

	/// <summary>
	/// Rank 1 only when Owner is the current progress owner and has a saved rank in the talent;
	/// otherwise 0.
	/// </summary>
	public override int Level
	{
		get
		{
			if (Owner == null || Progress.Current != Owner || Talents.SavedRank(Owner, "ML_ArcTether") <= 0)
			{
				return 0;
			}
			return 1;
		}
	}

	public override bool FromTalent => true;

	public override string LockedText => "Learn it from the Arc Tether talent (Stormweaver tree)";

	public override Color SkillColor => ArcTether.Arc;

	/// <summary>
	/// Range after the WithRange adjustment, never below 5 m.
	/// </summary>
	internal float RangeNow => Mathf.Max(5f, WithRange(Range.Value));

	public Mage_ArcTether()
		: base(InternalName, "Arc Tether", "Channel a continuous stream of lightning into an enemy. Its damage grows the longer you hold the connection, but so does the Eitr it drains. Cast it again to stop; jumping or sprinting breaks it.")
	{
		Instance = this;
		Range = Cfg("Range (m)", 30f, "How far away you can target an enemy. The tether breaks if it gets 15% further than this.");
		StartDps = Cfg("Lightning Damage Per Second At Start", 168f, "Damage each second when the tether starts (before spell power and your other bonuses).");
		Growth = Cfg("Damage Growth Per Second (percent)", 15f, "How much the damage grows for every second you hold the tether, as a percent of the starting damage (15 = 2.5x after 10 s, 4x after 20 s).");
		MostTimes = Cfg("Most Damage (times the start)", 0f, "The damage stops growing at this many times the starting damage. 0 = no limit: it keeps growing as long as you hold it.");
		StartDrain = Cfg("Eitr Drain Per Second At Start", 5f, "Eitr drained each second when the tether starts. Running out ends it.");
		DrainGrowth = Cfg("Eitr Drain Growth Per Second (percent)", 80f, "How much the drain grows for every second you hold the tether, as a percent of the starting drain, with no limit (80 with a starting drain of 5 = 4 more Eitr a second for every second held).");
		Tick = Cfg("Seconds Between Hits", 0.5f, "How often the damage and the drain are dealt.");
		_definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 15f, "Eitr to start the tether (the drain comes on top while it lasts).");
		_definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 15f, "Eitr to start the tether (same as MIN: Arc Tether has one rank).");
		_definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 30f, "Cooldown in seconds, starting when the tether ends.");
		_definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 30f, "Cooldown in seconds (same as MIN: Arc Tether has one rank).");
		_definition.MaxLevel = Cfg("Max Level", 1, "Ranks (Arc Tether has one; it comes from its talent).");
		_definition.RequiredLevel = Cfg("Required Level To Learn", 40, "Not used: it's learned from the Stormweaver talent, not by level.");
		_definition.AnimationTime = 0f;
	}

	/// <summary>
	/// Shows "No enemy targeted" and refuses to cast when nothing hostile is under the crosshair
	/// within RangeNow.
	/// </summary>
	public override bool CanExecute()
	{
		Player localPlayer = Player.m_localPlayer;
		if (localPlayer == null || localPlayer.IsDead())
		{
			return false;
		}
		_target = PalCombat.UnderCrosshair(RangeNow, PalCombat.IsEnemy);
		if (_target == null)
		{
			localPlayer.Message(MessageHud.MessageType.Center, "No enemy targeted");
			return false;
		}
		return true;
	}

	public override void Execute(Func<bool> stopCondition)
	{
		Player localPlayer = Player.m_localPlayer;
		Character target = _target;
		_target = null;
		if (localPlayer != null && target != null)
		{
			ArcTether.Begin(localPlayer, target);
		}
	}

	/// <summary>
	/// Starts the cooldown here, when the channel stops, rather than when it is cast.
	/// </summary>
	internal void Ended()
	{
		StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1));
	}

	/// <summary>
	/// A value of 0 or less leaves the damage growth unlimited.
	/// </summary>
	internal bool Capped => MostTimes.Value > 0f;

	/// <summary>
	/// Linear growth from the start damage, with negative settings treated as 0. With defaults at
	/// 10 s: 168 × (1 + 0.15 × 10) = 420. With a cap of 3, the multiplier stops at 3 (504 per
	/// second). The cap is never below 1.
	/// </summary>
	internal float DpsAt(float held)
	{
		float mult = 1f + Mathf.Max(0f, Growth.Value) / 100f * held;
		if (Capped)
		{
			mult = Mathf.Min(Mathf.Max(1f, MostTimes.Value), mult);
		}
		return Mathf.Max(0f, StartDps.Value) * mult;
	}

	/// <summary>
	/// Linear with no cap: with defaults at 10 s, 5 × (1 + 0.8 × 10) = 45 Eitr per second.
	/// </summary>
	internal float DrainAt(float held)
	{
		return Mathf.Max(0f, StartDrain.Value) * (1f + Mathf.Max(0f, DrainGrowth.Value) / 100f * held);
	}

	public override string GetSpecialTags()
	{
		return "<color=#9fd8ff>Targeted, Channelled, Lightning Damage, Ramps Up</color>";
	}

	public override string BuildDescription()
	{
		StringBuilder stringBuilder = new StringBuilder();
		float growth = Mathf.Max(0.01f, Growth.Value);
		// Seconds until the cap is reached: with a cap of 3 and 15% growth, (3 − 1) × 100 / 15 ≈
		// 13.3 s. Growth is floored at 0.01 to avoid dividing by zero.
		float capAt = (Capped ? ((Mathf.Max(1f, MostTimes.Value) - 1f) * 100f / growth) : 0f);
		stringBuilder.AppendLine("Channel a continuous stream of lightning into the enemy you target. Its damage grows the longer you hold the connection, but so does the Eitr it drains. Cast it again to stop. Jumping, sprinting or casting another ability breaks it.");
		stringBuilder.AppendLine();
		if (ArcTether.Channeling)
		{
			stringBuilder.AppendLine("<color=#9fd8ff>Active: cast again to stop</color>");
		}
		// Uncapped, the line shows the flat gain per second, DpsAt(1) − DpsAt(0), which is 25.2
		// with defaults.
		stringBuilder.AppendLine(Capped ? ("Lightning Damage: " + MageSkill.Fmt(DpsAt(0f)) + " per second, growing " + MageSkill.Fmt(Growth.Value) + "% each second up to " + MageSkill.Fmt(DpsAt(capAt)) + " per second (after " + MageSkill.Fmt(capAt) + "s)") : ("Lightning Damage: " + MageSkill.Fmt(DpsAt(0f)) + " per second, growing " + MageSkill.Fmt(DpsAt(1f) - DpsAt(0f)) + " each second for as long as you hold it (" + MageSkill.Fmt(DpsAt(5f)) + " at 5s, " + MageSkill.Fmt(DpsAt(10f)) + " at 10s)"));
		AppendPowerCalc(stringBuilder, DpsAt(0f), "Per Second At Start", 0f);
		stringBuilder.AppendLine("Eitr Drain: " + MageSkill.Fmt(DrainAt(0f)) + " per second, growing " + MageSkill.Fmt(DrainGrowth.Value) + "% each second (" + MageSkill.Fmt(DrainAt(5f)) + " at 5s, " + MageSkill.Fmt(DrainAt(10f)) + " at 10s)");
		stringBuilder.AppendLine("Eitr To Start: " + MageSkill.Fmt(ZallarexUtils.CalculateSkillManacost(this)));
		stringBuilder.AppendLine("Range: " + MageSkill.Fmt(RangeNow) + "m");
		// Shown only when the web talent rank gives a nonzero jump interval.
		float webSeconds = ArcTether.WebSeconds();
		if (webSeconds > 0f)
		{
			stringBuilder.AppendLine("<color=#9fd8ff>Arc Web: every " + MageSkill.Fmt(webSeconds) + "s held, the tether jumps to another enemy within " + MageSkill.Fmt(ArcTether.WebRange) + "m of the last; every enemy in the chain takes its full damage. If the first enemy dies, the tether moves on down the chain and keeps building</color>");
		}
		stringBuilder.AppendLine("Cooldown: " + MageSkill.Fmt(ZallarexUtils.CalculateSkillCooldown(this)) + "s (starts when the tether ends)");
		if (Level <= 0)
		{
			stringBuilder.AppendLine("\n<color=#d07254>" + LockedText + "</color>");
		}
		return stringBuilder.ToString();
	}
}
