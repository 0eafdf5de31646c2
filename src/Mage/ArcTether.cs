/*
 * Runs the local player's channelled lightning tether and draws tether beams from synced packages.
 * Begin fills the shared static state. Tick, called with the player, checks every break condition
 * and keeps the chain of extra enemies up to date. Every tick interval it drains Eitr and hits the
 * primary and each chain member. End clears that state and calls Mage_ArcTether.Ended to start the
 * cooldown. Announce and AnnounceLinks send packages through PalVisuals.SendPackage, and Show,
 * Hide and ShowLinks build and remove the beams for any caster, keyed by ZDOID. Tick reads its
 * tuning from Mage_ArcTether.Instance and ends the channel if that is null.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex.Mage;

internal static class ArcTether
{
	internal const string TalentId = "ML_ArcTether";

	internal const string Pose = "MagicAttackDirect1H01_R";

	internal static readonly Color Arc = new Color(0.62f, 0.8f, 1f);

	/// <summary>
	/// The primary enemy, which Tick measures range and line of sight against.
	/// </summary>
	private static Character _target;

	/// <summary>
	/// Time the channel began; Tick subtracts it to get the held time that drives the damage and
	/// drain ramps.
	/// </summary>
	private static float _start;

	private static float _nextTick;

	/// <summary>
	/// Seconds the line of sight has been blocked without a break; any clear frame resets it to 0.
	/// </summary>
	private static float _blockedFor;

	/// <summary>
	/// Extra linked enemies in order: the first links from _target, and each later one links from
	/// the entry before it.
	/// </summary>
	private static readonly List<Character> _chain = new List<Character>();

	private static float _nextLink;

	internal const string WebId = "ML_ArcWeb";

	/// <summary>
	/// Radius used to find a new link and, with 15% slack plus the link's radius, to drop a link
	/// that strays too far from the one before it.
	/// </summary>
	internal static float WebRange
	{
		get
		{
			if (WebRank() >= 2)
			{
				return 30f;
			}
			return 20f;
		}
	}

	/// <summary>
	/// Guards End and Tick, so End does its work only once per channel.
	/// </summary>
	private static bool _on;

	/// <summary>
	/// Display-side beams per caster: one caster-to-target beam in Beams and the chain segments in
	/// Links.
	/// </summary>
	private static readonly Dictionary<ZDOID, TetherBeam> Beams = new Dictionary<ZDOID, TetherBeam>();

	private static readonly Dictionary<ZDOID, List<TetherBeam>> Links = new Dictionary<ZDOID, List<TetherBeam>>();

	/// <summary>
	/// Rounded talent stat; 0 or less means no chain.
	/// </summary>
	private static int WebRank()
	{
		return Mathf.RoundToInt(Talents.Stat("tetherweb"));
	}

	internal static bool Channeling => _on;

	/// <summary>
	/// Restarting while a channel is live ends the old one silently first, which also starts the
	/// skill's cooldown through End. _nextTick is set to now, so the first damage tick lands on the
	/// next Tick call.
	/// </summary>
	internal static void Begin(Player p, Character target)
	{
		if (_on)
		{
			End("", message: false);
		}
		_on = true;
		_target = target;
		_start = Time.time;
		_nextTick = Time.time;
		_blockedFor = 0f;
		_chain.Clear();
		_nextLink = Time.time + WebSeconds();
		Announce(p, target, on: true);
		CastAnims.Hold(p, Pose, true);
		SpellSounds.Play("zallarex_lightningbolt", target.GetCenterPoint(), 0.8f, 1.15f);
	}

	/// <summary>
	/// An empty reason or message false ends the channel without an on-screen message. The end is
	/// announced from the local player, whatever player started the channel.
	/// </summary>
	internal static void End(string why, bool message = true)
	{
		if (!_on)
		{
			return;
		}
		_on = false;
		_target = null;
		_chain.Clear();
		Player localPlayer = Player.m_localPlayer;
		if ((bool)localPlayer)
		{
			Announce(localPlayer, null, on: false);
			CastAnims.Hold(localPlayer, Pose, false);
			if (message && !string.IsNullOrEmpty(why))
			{
				localPlayer.Message(MessageHud.MessageType.Center, why);
			}
		}
		Mage_ArcTether.Instance?.Ended();
	}

	internal static void Tick(Player p)
	{
		if (!_on)
		{
			return;
		}
		Mage_ArcTether instance = Mage_ArcTether.Instance;
		if (!p || p.IsDead() || instance == null || Cryofreeze.Encased)
		{
			End("");
			return;
		}
		if (p.IsRunning() && p.GetVelocity().magnitude > 1f)
		{
			End("Arc Tether broken: sprinting");
			return;
		}
		// A missing or dead primary is replaced from the chain; if none qualifies, the channel
		// ends.
		Character primary = _target;
		if (primary == null || primary.IsDead())
		{
			primary = NextPrimary(p, instance);
		}
		if (primary == null)
		{
			End("");
			return;
		}
		// Breaks with 15% slack plus the target's radius: with a range of 30 m and a radius of
		// 0.5, it breaks beyond 35 m.
		if (Vector3.Distance(p.transform.position, primary.transform.position) > instance.RangeNow * 1.15f + primary.GetRadius())
		{
			End("Arc Tether broken: out of range");
			return;
		}
		Vector3 eye = p.m_eye != null ? p.m_eye.position : p.GetCenterPoint();
		Vector3 centerPoint = primary.GetCenterPoint();
		// A hit on the primary's own collider doesn't count as blocked; the tether breaks only
		// after more than 0.5 s of continuous blocking.
		if (Physics.Linecast(eye, centerPoint, out var hitInfo, PalCombat.WorldMask, QueryTriggerInteraction.Ignore) && (bool)hitInfo.collider && hitInfo.collider.GetComponentInParent<Character>() != primary)
		{
			_blockedFor += Time.deltaTime;
		}
		else
		{
			_blockedFor = 0f;
		}
		if (_blockedFor > 0.5f)
		{
			End("Arc Tether broken: out of sight");
			return;
		}
		MageSkill.FaceAim(p, centerPoint);
		UpdateChain(p);
		// With defaults (start drain 5, growth 80%, interval 0.5) at 2 s held, the drain is 5 × (1
		// + 0.8 × 2) = 13 per second, so 6.5 Eitr is taken this tick.
		if (!(Time.time < _nextTick))
		{
			float interval = Mathf.Max(0.1f, instance.Tick.Value);
			float held = Time.time - _start;
			_nextTick = Time.time + interval;
			float amount = instance.DrainAt(held) * interval;
			// The tick at the start of the channel skips the drain, because held is still about 0.
			if (held > 0.05f)
			{
				if (!p.HaveEitr(amount))
				{
					End("<color=#7ec8ff>Arc Tether: out of Eitr</color>");
					Hud.instance?.EitrBarEmptyFlash();
					return;
				}
				p.UseEitr(amount);
			}
			// Spell power is scaled by the same ramp as the damage. With defaults at 10 s, DpsAt
			// is 168 × 2.5 = 420, the ramp is 2.5 and each 0.5 s tick deals 210. The 0.01 floor
			// avoids dividing by zero when the start damage is 0.
			float ramp = instance.DpsAt(held) / Mathf.Max(0.01f, instance.DpsAt(0f));
			float damage = instance.DpsAt(held) * interval;
			float spellPower = SpellPower.Share("Mage_ArcTether") * ramp * interval;
			MageSkill.SpellHit(primary, MageSkill.NewHit(primary, 0f, 0f, damage), spellPower, "Mage_ArcTether");
			for (int i = 0; i < _chain.Count; i++)
			{
				Character linked = _chain[i];
				if (linked != null && !linked.IsDead())
				{
					MageSkill.SpellHit(linked, MageSkill.NewHit(linked, 0f, 0f, damage), spellPower, "Mage_ArcTether");
				}
			}
		}
	}

	/// <summary>
	/// The first chain entry that is alive and inside the tether's break range becomes the primary.
	/// It and every entry before it are removed, so the rest of the chain now hangs from it.
	/// Returns null when no entry qualifies.
	/// </summary>
	private static Character NextPrimary(Player p, Mage_ArcTether skill)
	{
		for (int i = 0; i < _chain.Count; i++)
		{
			Character next = _chain[i];
			if ((bool)next && !next.IsDead() && !(Vector3.Distance(p.transform.position, next.transform.position) > skill.RangeNow * 1.15f + next.GetRadius()))
			{
				_chain.RemoveRange(0, i + 1);
				_target = next;
				_blockedFor = 0f;
				Announce(p, next, on: true);
				AnnounceLinks(p);
				SpellSounds.Play("zallarex_chainlightning_crack", next.GetCenterPoint(), 0.7f, 1.1f);
				return next;
			}
		}
		return null;
	}

	/// <summary>
	/// Ranks below 1 get the rank 1 text, and rank 1 adds a preview of rank 2. The numbers shown
	/// match WebSeconds and WebRange.
	/// </summary>
	internal static string WebText(int rank)
	{
		string text(int r)
		{
			return $"After you hold Arc Tether for {((r >= 2) ? 3 : 6)} seconds, it jumps from the last enemy in the chain to another enemy within {((r >= 2) ? 30 : 20)} m, " + $"and again every {((r >= 2) ? 3 : 6)} seconds for as long as you keep channelling. Every enemy in the chain takes the tether's full damage. " + "If the first enemy dies, the tether moves to the next enemy in the chain within Arc Tether's range and keeps building its damage.";
		}
		string result = text(Mathf.Max(1, rank));
		if (rank == 1)
		{
			result = result + "\n\n<color=#9a9a9a>Next rank:</color> " + text(2);
		}
		return result;
	}

	internal static float WebSeconds()
	{
		int rank = WebRank();
		if (rank <= 0)
		{
			return 0f;
		}
		if (rank >= 2)
		{
			return 3f;
		}
		return 6f;
	}

	/// <summary>
	/// First prunes links, measuring each one against the previous surviving link, so removing a
	/// link makes the next one be measured against the earlier link. The i-- keeps the index on the
	/// entry that moved down. Then it may add one link per interval.
	/// </summary>
	private static void UpdateChain(Player p)
	{
		float interval = WebSeconds();
		if (interval <= 0f)
		{
			return;
		}
		bool changed = false;
		Character prev = _target;
		for (int i = 0; i < _chain.Count; i++)
		{
			Character link = _chain[i];
			if (link == null || link.IsDead() || prev == null || Vector3.Distance(prev.transform.position, link.transform.position) > WebRange * 1.15f + link.GetRadius())
			{
				_chain.RemoveAt(i);
				i--;
				changed = true;
			}
			else
			{
				prev = link;
			}
		}
		if (Time.time >= _nextLink)
		{
			_nextLink = Time.time + interval;
			// The new link is searched from the end of the chain, or from the primary when the
			// chain is empty.
			Character added = Nearest((_chain.Count > 0) ? _chain[_chain.Count - 1] : _target);
			if ((bool)added)
			{
				_chain.Add(added);
				changed = true;
				SpellSounds.Play("zallarex_chainlightning_crack", added.GetCenterPoint(), 0.7f, 1.1f);
			}
		}
		if (changed)
		{
			AnnounceLinks(p);
		}
	}

	/// <summary>
	/// Picks the enemy strictly closer than WebRange to from, centre to centre, skipping from, the
	/// primary and every enemy already in the chain. Returns null if none is found or from is null.
	/// </summary>
	private static Character Nearest(Character from)
	{
		if (from == null)
		{
			return null;
		}
		Character result = null;
		float best = WebRange;
		foreach (Character c in Character.GetAllCharacters())
		{
			if (c != null && c != from && c != _target && !c.IsDead() && !_chain.Contains(c) && PalCombat.IsEnemy(c))
			{
				float dist = Vector3.Distance(from.transform.position, c.transform.position);
				if (dist < best)
				{
					best = dist;
					result = c;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Layout is code 62, caster id, link count, then one (from, to) id pair per link, with the
	/// first pair starting at _target; null ends are written as ZDOID.None. ShowLinks reads the
	/// fields after the code in this order.
	/// </summary>
	private static void AnnounceLinks(Player p)
	{
		try
		{
			Character prev = _target;
			ZPackage pkg = new ZPackage();
			pkg.Write(62);
			pkg.Write(p.GetZDOID());
			pkg.Write(_chain.Count);
			foreach (Character item in _chain)
			{
				pkg.Write(prev != null ? prev.GetZDOID() : ZDOID.None);
				pkg.Write(item != null ? item.GetZDOID() : ZDOID.None);
				prev = item;
			}
			PalVisuals.SendPackage(pkg);
		}
		catch (Exception ex)
		{
			if (Plugin.DebugLog.Value)
			{
				Plugin.Log.LogInfo("Arc Web sync: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// If Character.Jump can't be found, only a warning is logged and jumping no longer breaks the
	/// tether.
	/// </summary>
	internal static void Patch(Harmony h)
	{
		try
		{
			System.Reflection.MethodInfo methodInfo = AccessTools.Method(typeof(Character), "Jump");
			if (methodInfo != null)
			{
				h.Patch(methodInfo, null, new HarmonyMethod(typeof(ArcTether), "JumpPostfix"));
			}
			else
			{
				Plugin.Log.LogWarning("Arc Tether: Character.Jump not found (game update?)");
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Arc Tether: " + ex.Message);
		}
	}

	/// <summary>
	/// Runs after every character's jump; only the local player counts, and a positive "tetherjump"
	/// stat lets the channel survive the jump.
	/// </summary>
	private static void JumpPostfix(Character __instance)
	{
		if (_on && __instance == Player.m_localPlayer && !(Talents.Stat("tetherjump") > 0f))
		{
			End("Arc Tether broken: jumped");
		}
	}

	/// <summary>
	/// Sends code 58 with the caster and target ids when on, and 59 with the caster id only when
	/// off. Failures are logged only with debug logging on.
	/// </summary>
	private static void Announce(Player p, Character target, bool on)
	{
		try
		{
			ZPackage pkg = new ZPackage();
			pkg.Write(on ? 58 : 59);
			pkg.Write(p.GetZDOID());
			if (on)
			{
				pkg.Write(target.GetZDOID());
			}
			PalVisuals.SendPackage(pkg);
		}
		catch (Exception ex)
		{
			if (Plugin.DebugLog.Value)
			{
				Plugin.Log.LogInfo("Arc Tether sync: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Replaces any beam and links this caster already has. No beam is drawn if either end isn't
	/// loaded in the local scene.
	/// </summary>
	internal static void Show(ZDOID caster, ZDOID target)
	{
		try
		{
			Hide(caster);
			Character casterChar = Find(caster);
			Character targetChar = Find(target);
			if (casterChar != null && targetChar != null)
			{
				TetherBeam beam = new GameObject("ZallaRex_ArcTether").AddComponent<TetherBeam>();
				beam.Init(casterChar, targetChar);
				Beams[caster] = beam;
			}
		}
		catch (Exception ex)
		{
			if (Plugin.DebugLog.Value)
			{
				Plugin.Log.LogInfo("Arc Tether show: " + ex.Message);
			}
		}
	}

	internal static void Hide(ZDOID caster)
	{
		if (Beams.TryGetValue(caster, out var beam))
		{
			Beams.Remove(caster);
			if ((bool)beam)
			{
				beam.Stop();
			}
		}
		HideLinks(caster);
	}

	/// <summary>
	/// Rebuilds the caster's whole set of link beams. Pairs whose ends can't be found are skipped,
	/// but both ids are still read, so the package stays in step.
	/// </summary>
	internal static void ShowLinks(ZPackage pkg)
	{
		ZDOID caster = pkg.ReadZDOID();
		int count = pkg.ReadInt();
		HideLinks(caster);
		List<TetherBeam> list = new List<TetherBeam>();
		for (int i = 0; i < count; i++)
		{
			Character from = Find(pkg.ReadZDOID());
			Character to = Find(pkg.ReadZDOID());
			if (!(from == null) && !(to == null))
			{
				TetherBeam tetherBeam = new GameObject("ZallaRex_ArcWeb").AddComponent<TetherBeam>();
				tetherBeam.InitLink(from, to);
				list.Add(tetherBeam);
			}
		}
		Links[caster] = list;
	}

	private static void HideLinks(ZDOID caster)
	{
		if (!Links.TryGetValue(caster, out var beams))
		{
			return;
		}
		Links.Remove(caster);
		foreach (TetherBeam item in beams)
		{
			if ((bool)item)
			{
				item.Stop();
			}
		}
	}

	/// <summary>
	/// Returns null when there is no scene, no instance for the id, or no Character on it.
	/// </summary>
	private static Character Find(ZDOID id)
	{
		GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
		if (obj == null)
		{
			return null;
		}
		return obj.GetComponent<Character>();
	}
}
