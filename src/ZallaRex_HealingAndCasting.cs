/*
 * Patches Valheim combat and adds a summon for the ZallaRex staffs. A postfix on every attack
 * trigger sends a healing pulse when the local player uses a heal staff. A prefix before each
 * projectile burst pins magic accuracy and swaps the lightning and frost staffs' projectiles for
 * ones found among the loaded prefabs, caching the choice after one search. A postfix adds the
 * configured base Eitr to the food total. The summoning staff spawns a Spirit Wolf built from the
 * vanilla Wolf, storing its health, bite and expiry in its ZDO, and the wolf's SpiritWolf
 * component reads them back every half second to expire, pick targets near its summoner and speed
 * its return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZallaRex
{
	[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
	static class HealPulsePatch
	{
		// A healing staff's attack: a 20 m healing pulse around the caster.
		static readonly AccessTools.FieldRef<Attack, Humanoid> FChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
		/// <summary>
		/// The private fields are read through Harmony field refs, which are built once here rather
		/// than looked up on each attack.
		/// </summary>
		static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> FWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

		/// <summary>
		/// Runs after every attack trigger, so it filters cheaply first. Attacks of type None are
		/// the summon-style ones, and the staff is looked up by its drop prefab name in the
		/// heal-staff table. Any exception is logged as a warning so that a failing pulse doesn't
		/// break the attack itself.
		/// </summary>
		static void Postfix(Attack __instance)
		{
			try
			{
				if (__instance.m_attackType != Attack.AttackType.None) return;
				ItemDrop.ItemData weapon = FWeapon(__instance);
				if (weapon?.m_dropPrefab == null || !ZallarexStaffs.HealStaffs.TryGetValue(weapon.m_dropPrefab.name, out ZallarexStaffs.HealStaff staff))
					return;
				Humanoid character = FChar(__instance);
				// Only the caster's own client goes on, so one cast heals once rather than once on
				// every client that sees the attack.
				if (character == null || character != Player.m_localPlayer) return;

				// The heal amount comes from the staff's PulseHeal values, chosen by the weapon's
				// quality.
				ZallarexStaffs.HealArea(staff, character.transform.position, ZallarexStaffs.PulseRadius, ZallarexStaffs.Q(staff.PulseHeal, weapon.m_quality));
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("Healing pulse: " + e.Message);
			}
		}
	}

	// Staff accuracy: every magic projectile flies at full accuracy, and the
	// lightning and frost staffs fire borrowed projectiles.
	[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
	static class StaffAccuracyPatch
	{
		static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> FWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
		/// <summary>
		/// Cached frost projectile; it stays null until a scene exists and the StaffIceShards
		/// prefab resolves.
		/// </summary>
		static GameObject _iceShard;

		internal static GameObject IceShard()
		{
			// With no scene yet this returns null without caching, so a later call retries.
			if (_iceShard != null || ZNetScene.instance == null) return _iceShard;
			_iceShard = ZNetScene.instance.GetPrefab("StaffIceShards")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
			return _iceShard;
		}

		static GameObject _eikthyrBolt;
		/// <summary>
		/// Set once a search has run, so a failed search (null bolt) isn't repeated on every shot;
		/// CheckCommand clears it to force a fresh search.
		/// </summary>
		static bool _searched;

		// The lightning staff's bolt: Eikthyr's own projectiles first (not its
		// charge or stomp), then the vanilla lightning staff, then any weapon
		// with lightning damage, vanilla names before modded ones. Anything
		// that spawns a creature is refused.
		internal static GameObject EikthyrBolt()
		{
			// As with the ice shard, a call made before the scene loads doesn't count as a search.
			if (_eikthyrBolt != null || _searched || ZNetScene.instance == null) return _eikthyrBolt;
			_searched = true;

            string chosenName = null;
            GameObject chosen = null;
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                if (p == null || !p.name.StartsWith("Eikthyr_", StringComparison.OrdinalIgnoreCase)
                    || p.name.IndexOf("charge", StringComparison.OrdinalIgnoreCase) >= 0
                    || p.name.IndexOf("stomp", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                chosen = SafeBolt(p);
                if (chosen != null) { chosenName = p.name; break; }
            }
            if (chosen == null)
            {
                chosen = SafeBolt(ZNetScene.instance.GetPrefab("StaffLightning"));
                if (chosen != null) chosenName = "StaffLightning";
            }
            // Pass 0 skips weapons whose names look modded and pass 1 accepts them, so a vanilla
            // lightning weapon always wins over a modded one; the loop ends as soon as any pass
            // finds a bolt.
            for (int pass = 0; pass < 2 && chosen == null; pass++)
            {
                foreach (GameObject wep in LightningWeapons())
                {
                    if (pass == 0 && Modded(wep.name)) continue;
                    chosen = SafeBolt(wep);
                    if (chosen != null) { chosenName = wep.name; break; }
                }
            }
            // The result, found or null, is cached and logged once.
            _eikthyrBolt = chosen;
            Plugin.Log.LogInfo("Lightning staff: "
                + (chosen != null ? ("fires " + chosen.name + " (from " + chosenName + ")")
                    : "no lightning bolt found, keeps the ember bolt"));
            return _eikthyrBolt;
        }

		// Weapons (other than our own ZallaRex_ items) whose attack fires a
		// projectile and that deal lightning damage.
		static IEnumerable<GameObject> LightningWeapons()
		{
			foreach (GameObject wep in ZNetScene.instance.m_prefabs)
			{
				// Our own items are excluded, so the lightning staff can't pick its own
				// projectile.
				if (wep == null || wep.name.StartsWith("ZallaRex_", StringComparison.OrdinalIgnoreCase)) continue;
				ItemDrop.ItemData.SharedData s = wep.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
				// A weapon qualifies only if its primary attack has a projectile and it deals more
				// than zero lightning damage.
				if (s?.m_attack?.m_attackProjectile == null || s.m_damages.m_lightning <= 0f) continue;
				yield return wep;
			}
		}

		// A modded weapon: a prefix of two to six capitals before the first
		// underscore ("JV_Staff_Poison", "IA_Staff_Of_Shield").  Vanilla
		// staffs ("StaffFireball") don't match.
		static bool Modded(string name)
		{
			int u = name.IndexOf('_');
			// For example, "JV_Staff_Poison" has its underscore at 2 and both letters are
			// capitals, so it is modded. "StaffFireball" has no underscore, so u is -1 and it
			// fails, and a seven-letter prefix gives u = 7 and fails too.
			if (u < 2 || u > 6) return false;
			for (int k = 0; k < u; k++) if (!char.IsUpper(name[k])) return false;
			return true;
		}

			// The weapon's own projectile, but only if both it and every projectile
			// it spawns on hit (m_spawnOnHit and the private m_randomSpawnOnHit
			// field) are creature-free; null otherwise.
		static GameObject SafeBolt(GameObject weapon)
		{
			GameObject proj = weapon?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
			// The projectile itself must carry a Projectile component and must not be a creature.
			if (proj == null || proj.GetComponent<Projectile>() == null || IsCreature(proj)) return null;
			Projectile pc = proj.GetComponent<Projectile>();
			if (pc.m_spawnOnHit != null && IsCreature(pc.m_spawnOnHit)) return null;
			try
			{
				// m_randomSpawnOnHit is read by reflection and walked as any enumerable; if the
				// read throws, the empty catch leaves the checks above to decide.
				if (AccessTools.Field(typeof(Projectile), "m_randomSpawnOnHit")?.GetValue(pc) is System.Collections.IEnumerable list)
					foreach (object o in list)
						if (o is GameObject g && IsCreature(g)) return null;
			}
			catch { }
			return proj;
		}

			// Console check: which projectile the lightning staff would fire
		internal static void CheckCommand(Terminal.ConsoleEventArgs args)
		{
			Terminal terminal = args.Context;
			if (ZNetScene.instance == null) { terminal.AddString("Load into a world first."); return; }
			// Clearing the cache forces a fresh EikthyrBolt search, so the command reflects the
			// prefabs loaded now.
			_searched = false; _eikthyrBolt = null;
			GameObject bolt = EikthyrBolt();
			terminal.AddString("Lightning staff now fires: " + (bolt != null ? bolt.name : "the ember bolt (no safe lightning bolt found)")
				+ (bolt != null && SpawnsCreature(bolt) ? "  <color=red>SPAWNS A CREATURE</color>" : ""));
            // Flight tuning from the staff's shared data.
            try
            {
                ItemDrop.ItemData.SharedData dbs = ObjectDB.instance?.GetItemPrefab("ZallaRex_StaffLightning")
                    ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                GameObject fired = bolt ?? dbs?.m_attack?.m_attackProjectile;
                Projectile pp = fired != null ? fired.GetComponent<Projectile>() : null;
                if (dbs?.m_attack != null && pp != null)
                {
                    float vel = dbs.m_attack.m_projectileVel;
                    float sr = Balance.StaffRange?.Value ?? 0f;
                    // The lifetime is stretched so the bolt can reach the range cap. For example,
                    // with a 60 m cap, 40 m/s and a 1 s lifetime: 60/40 + 0.25 = 1.75 s, so it
                    // flies up to 70 m, and the reach is then capped to 60 m.
                    float ttl = sr > 0f && vel > 1f ? Mathf.Max(pp.m_ttl, sr / vel + 0.25f) : pp.m_ttl;
                    float tip = vel * ttl;
                    if (sr > 0f) tip = Mathf.Min(tip, sr);
                    terminal.AddString(string.Format("  Speed {0:0.#} m/s, lifetime {1:0.##} s (made long enough for the range cap: {2:0.##} s), flies straight (no drop). Reach: {3:0.#} m",
                        vel, pp.m_ttl, ttl, tip)
                        + (sr > 0f ? string.Format(" (\"Staff projectile range (m)\" is {0:0} m)", sr) : " (no staff range cap)"));
                }
            }
            catch (Exception e) { terminal.AddString("  (couldn't read its flight numbers: " + e.Message + ")"); }
			// A looser search for comparison: it takes the first eikthyr-named weapon with a
			// projectile that is neither a charge nor a stomp. It falls back to the first charge
			// or stomp projectile, or to an eikthyr-named prefab that is itself a projectile.
			GameObject exactHit = null, handDown = null;
			foreach (GameObject p in ZNetScene.instance.m_prefabs)
			{
				if (p == null || p.name.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) < 0) continue;
				GameObject pr = p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
				if (pr != null && pr.GetComponent<Projectile>() != null)
				{
					if (p.name.IndexOf("charge", StringComparison.OrdinalIgnoreCase) >= 0
						|| p.name.IndexOf("stomp", StringComparison.OrdinalIgnoreCase) >= 0)
					{ handDown = handDown ?? pr; continue; }
					exactHit = pr; break;
				}
				if (handDown == null && p.GetComponent<Projectile>() != null) handDown = p;
			}
			exactHit = exactHit ?? handDown;
			terminal.AddString("The old search would have fired: " + (exactHit != null ? exactHit.name : "nothing")
				+ (exactHit != null && SpawnsCreature(exactHit) ? "  <color=red>SPAWNS A CREATURE (the bug)</color>" : ""));
			terminal.AddString("Weapons with lightning damage it could use:");
			foreach (GameObject wep in LightningWeapons())
			{
				GameObject wproj = wep.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
				terminal.AddString("  " + wep.name + " -> " + wproj.name + (Modded(wep.name) ? " (modded)" : "")
					+ (SpawnsCreature(wproj) ? "  <color=red>spawns a creature</color>" : ""));
			}
			terminal.AddString("Every projectile with \"eikthyr\" in its name:");
			foreach (GameObject p in ZNetScene.instance.m_prefabs)
			{
				if (p == null || p.name.IndexOf("eikthyr", StringComparison.OrdinalIgnoreCase) < 0) continue;
				// A prefab counts here whether it is itself a projectile or a weapon whose attack
				// fires one; the arrow shows the weapon-to-projectile case.
				GameObject pr = p.GetComponent<Projectile>() != null ? p : p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
				if (pr == null || pr.GetComponent<Projectile>() == null) continue;
				terminal.AddString("  " + p.name + (pr != p ? " -> " + pr.name : "") + (SpawnsCreature(pr) ? "  <color=red>spawns a creature</color>" : ""));
			}
		}

			// A projectile spawns a creature when it hits if its own m_spawnOnHit is
			// a character, or any of the prefabs in m_randomSpawnOnHit is.
		static bool SpawnsCreature(GameObject p)
		{
			Projectile pc = p != null ? p.GetComponent<Projectile>() : null;
			if (pc == null) return false;
			if (IsCreature(pc.m_spawnOnHit)) return true;
			try
			{
				if (AccessTools.Field(typeof(Projectile), "m_randomSpawnOnHit")?.GetValue(pc) is System.Collections.IEnumerable list)
					foreach (object o in list)
						if (o is GameObject g && IsCreature(g)) return true;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// A prefab counts as a creature if it has a Character or BaseAI on its root, or a
		/// Character anywhere below it, including inactive children.
		/// </summary>
		static bool IsCreature(GameObject g)
			=> g != null && (g.GetComponent<Character>() != null || g.GetComponent<BaseAI>() != null || g.GetComponentInChildren<Character>(true) != null);

		/// <summary>
		/// A prefix, so the changes are in place before the burst fires. Only weapons of a magic
		/// skill are touched.
		/// </summary>
		static void Prefix(Attack __instance)
		{
			try
			{
				ItemDrop.ItemData weapon = FWeapon(__instance);
				if (weapon?.m_shared == null || !MagicSchools.IsMagic(weapon.m_shared.m_skillType)) return;
                // Setting the minimum accuracy equal to the accuracy leaves no spread to roll, so
                // every projectile flies straight.
                __instance.m_projectileAccuracyMin = __instance.m_projectileAccuracy;
				if (weapon.m_dropPrefab != null && weapon.m_dropPrefab.name == "ZallaRex_StaffLightning")
				{
					GameObject bolt = EikthyrBolt();
					// If no bolt was found, the staff keeps its own projectile.
					if (bolt != null) __instance.m_attackProjectile = bolt;
				}
				else if (weapon.m_dropPrefab != null && weapon.m_dropPrefab.name == "ZallaRex_StaffFrost")
				{
					GameObject shard = IceShard();
					if (shard != null) __instance.m_attackProjectile = shard;
				}
			}
			catch { }
		}
	}

	// The configured base Eitr is added on top of the food total.
	[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
	static class BaseEitrPatch
	{
		/// <summary>
		/// __2 is Harmony's way to bind the patched method's third argument by position; here it is
		/// the Eitr total. Negative config values add nothing.
		/// </summary>
		static void Postfix(Player __instance, ref float __2)
		{
			if (!ZallarexSkills.On || ZallarexSkills.BaseEitr == null) return;
			__2 += Mathf.Max(0f, ZallarexSkills.BaseEitr.Value);
		}
	}

	static class ZallarexSummons
	{
		internal const string StaffPrefab = "ZallaRex_StaffSummoning";
		internal const string WolfPrefab = "ZallaRex_SpiritWolf";
		internal const float SummonEitr = 20f;
		/// <summary>
		/// ZDO keys that the summoning code writes and SpiritWolf and SecondsLeft read back.
		/// </summary>
		internal const string KSummoner = "zallarex_summoner", KHp = "zallarex_summon_hp", KBite = "zallarex_summon_bite", KUntil = "zallarex_summon_until";

		internal static BepInEx.Configuration.ConfigEntry<float> AggroRange, ReturnSpeed;

		internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
		{
			// A range of 0 makes Hunt return at once, which leaves the wolf to the default
			// MonsterAI targeting.
			AggroRange = cfg.Bind("15 - Skills", "Spirit Wolf: attacks enemies within (m)", 30f,
				"The Spirit Wolf goes after any enemy this close to the player who summoned it, even one it hasn't noticed, and switches to one near you when its target strays past this. With none this close it comes back to you. 0 = Valheim's own tame behaviour (it only fights what it notices).");
			ReturnSpeed = cfg.Bind("15 - Skills", "Spirit Wolf: return speed (x)", 3f,
				"How much faster the Spirit Wolf runs while coming back to you when there's no enemy near you (1 = its normal speed).");
		}

		internal static void Register()
		{
			// The wolf prefab is built by a scene builder, so it exists before Summon looks it up
			// in ZNetScene.
			ZallarexItems.SceneBuilders.Add(BuildWolf);

			// The summoning staff: dark wood bound in silver rings, a magenta
			// summoning sigil held in a silver circle by three claws.
			ZallarexItems.Add(StaffPrefab, new[] { "StaffFireball" }, (go, s) =>
			{
				s.m_name = "Beginner's Summoning Staff";
				s.m_description = "Dark wood bound in silver rings, a magenta summoning sigil held in a silver circle by three claws. Made for those who take up the Summoning school early."
					+ "\n\n" + string.Format("<color=#ffd56a>Attack:</color> call a Spirit Wolf to fight beside you for {0:0} seconds (up to {1:0} at quality 4), for {2:0} Eitr. ", WolfSeconds[0], WolfSeconds[3], SummonEitr)
					+ string.Format("It has {0:0} health and bites for {1:0} (up to {2:0} and {3:0} at quality 4), more with your Summoning level. One wolf at a time: a new one sends the old one away.", WolfHealth[0], WolfBite[0], WolfHealth[3], WolfBite[3]);
				s.m_damages = default;
				s.m_damagesPerLevel = default;
				s.m_attackForce = 0f;            // the attack is a summon, not a projectile
				// The staff trains the Summoning school when one is registered, and Blood Magic
				// otherwise.
				s.m_skillType = MagicSchools.Summoning != Skills.SkillType.None ? MagicSchools.Summoning : Skills.SkillType.BloodMagic;
				s.m_maxQuality = 4;
				s.m_maxDurability = 100f;
				s.m_durabilityPerLevel = 50f;
				s.m_weight = 2f;
				s.m_blockPower = 0f;
				s.m_blockPowerPerLevel = 0f;
				s.m_deflectionForce = 0f;
				s.m_deflectionForcePerLevel = 0f;
				s.m_timedBlockBonus = 1f;
				s.m_value = 0;
				if (s.m_attack != null)
				{
					// The attack is cloned before edits so the changes land on this staff's own
					// Attack object. Type None with no projectile is what makes
					// HealPulsePatch-style trigger logic and not a projectile burst run.
					s.m_attack = s.m_attack.Clone();
					s.m_attack.m_attackType = Attack.AttackType.None;
					s.m_attack.m_attackProjectile = null;
					s.m_attack.m_attackEitr = SummonEitr;
					s.m_attack.m_startEffect = new EffectList();
					s.m_attack.m_triggerEffect = new EffectList();
				}
				s.m_secondaryAttack = null;       // one job: summoning
				ZallarexItems.SwapMainModel(go, "zallarex_staff_summoning.obj", "zallarex_staff_summoning.png", "zallarex_staff_summoning_emission.png", Magenta * 0.6f);
				ZallarexStaffs.HideHeldFx(go);
				ZallarexStaffs.StaffIcon(s, StaffPrefab);
			});
			ZallarexStaffs.BeginnerRecipeFor(StaffPrefab, Gems.Element.Spirit);
		}

		/// <summary>
		/// Four entries per table, one per quality from 1 to 4; the description reads index 0 for
		/// quality 1 and index 3 for quality 4.
		/// </summary>
		internal static readonly float[] WolfHealth =  { 60f, 90f, 120f, 150f };
		internal static readonly float[] WolfBite =    { 12f, 16f, 20f, 24f };
		internal static readonly float[] WolfSeconds = { 60f, 75f, 90f, 105f };
		internal static readonly Color Magenta = new Color(0.85f, 0.32f, 0.85f);

		static void BuildWolf(Func<string, GameObject> find, Transform container)
		{
			// Skips building when a wolf prefab already exists, so running the builder again makes
			// no duplicate.
			if (find(WolfPrefab) != null) return;
			GameObject wolf = find("Wolf");
			if (wolf == null) { Plugin.Log.LogWarning("Summons: no Wolf prefab, the Spirit Wolf can't be made."); return; }
			// The copy is parented to the given container, and DestroyImmediate strips components
			// at once rather than at the end of the frame.
			GameObject w = UnityEngine.Object.Instantiate(wolf, container, false);
			w.name = WolfPrefab;
			// wild wolf components out: no loot, no breeding, no taming
			foreach (CharacterDrop d in w.GetComponents<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(d);
			foreach (Procreation pr in w.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(pr);
			foreach (Tameable tm in w.GetComponents<Tameable>()) UnityEngine.Object.DestroyImmediate(tm);
			Character c = w.GetComponent<Character>();
			if (c != null)
			{
				c.m_name = "Spirit Wolf";
				// The Players faction puts the wolf on the player's side for enemy checks.
				c.m_faction = Character.Faction.Players;
				c.m_health = WolfHealth[0];
			}
			MonsterAI ai = w.GetComponent<MonsterAI>();
			if (ai != null)
			{
				ai.m_enableHuntPlayer = false;
				ai.m_afraidOfFire = false;
				ai.m_avoidFire = false;
				ai.m_attackPlayerObjects = false;
			}
			ZallarexItems.Tint(w, Magenta, 0.9f);
			w.AddComponent<SpiritWolf>();
			ZallarexItems.AddExtraPrefab(w);
		}

			// Ours only: a character carrying the SpiritWolf component.
		internal static bool IsSummon(Character c)
			=> c != null && c.GetComponent<SpiritWolf>() != null;

			// Any non-player character that is ours, or tamed with summon data
			// (an unsummon distance or an owner skill to level).
		internal static bool IsAnySummon(Character c)
		{
			if (c == null || c.IsPlayer()) return false;
			if (IsSummon(c)) return true;
			if (!c.IsTamed()) return false;
			Tameable tm = c.GetComponent<Tameable>();
			// A tamed creature counts as a summon only if its Tameable has an unsummon distance or
			// levels an owner skill.
			return tm != null && (tm.m_unsummonDistance > 0f || tm.m_levelUpOwnerSkill != Skills.SkillType.None);
		}

			// Seconds left on an existing summon's clock, -1 when it has none.
		internal static float SecondsLeft(Character c)
		{
			if (!IsSummon(c) || ZNet.instance == null) return -1f;
			ZNetView nv = c.GetComponent<ZNetView>();
			if (nv == null || !nv.IsValid()) return -1f;
			float until = nv.GetZDO().GetFloat(KUntil, 0f);
			// For example, if the wolf expires at 1000 s and the time is now 990 s, it returns 10;
			// a past expiry gives 0, and a zero stored value means no clock and returns -1.
			return until > 0f ? Mathf.Max(0f, until - (float)ZNet.instance.GetTimeSeconds()) : -1f;
		}

		internal static void Summon(Player p, ItemDrop.ItemData staff)
		{
			GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WolfPrefab) : null;
			if (prefab == null) { p.Message(MessageHud.MessageType.Center, "The Spirit Wolf couldn't be found"); return; }
			// one wolf at a time: a new cast sends the old one away in a magenta flash
			foreach (ZNetView old in _mine)
				if (old != null && old.IsValid() && old.IsOwner())
				{
					ZallaRex.Paladin.PalVisuals.Burst(old.transform.position + Vector3.up, 0.6f, Magenta);
					ZNetScene.instance.Destroy(old.gameObject);
				}
			_mine.Clear();
			int quality = staff != null ? staff.m_quality : 1;
			// The power factor of the Summoning school scales the stored health and bite on top of
			// the quality values.
			float power = MagicSchools.PowerFactor(MagicSchools.Summoning);
			// The wolf appears 2 m in front of the player and 0.3 m up.
			Vector3 pos = p.transform.position + p.transform.forward * 2f + Vector3.up * 0.3f;
			GameObject go = UnityEngine.Object.Instantiate(prefab, pos, p.transform.rotation);
			ZNetView nv = go.GetComponent<ZNetView>();
			Character c = go.GetComponent<Character>();
			// If the spawned object has no valid network view or Character, it gets no ZDO data
			// and isn't tracked.
			if (nv == null || !nv.IsValid() || c == null) return;
			ZDO z = nv.GetZDO();
			z.Set(KSummoner, p.GetPlayerID());
			z.Set(KHp, ZallarexStaffs.Q(WolfHealth, quality) * power);
			z.Set(KBite, ZallarexStaffs.Q(WolfBite, quality) * power);
			// The expiry is an absolute network time, so every client compares it against the same
			// clock.
			z.Set(KUntil, (float)(ZNet.instance.GetTimeSeconds() + ZallarexStaffs.Q(WolfSeconds, quality)));
			c.SetTamed(true);
			c.SetLevel(1);
			c.SetHealth(c.GetMaxHealth());
			go.GetComponent<MonsterAI>()?.SetFollowTarget(p.gameObject);
			_mine.Add(nv);
			ZallaRex.Paladin.PalVisuals.Burst(pos + Vector3.up, 0.8f, Magenta);
		}

		/// <summary>
		/// Wolves spawned by this client, used to enforce one wolf at a time; it is static and
		/// shared across all Summon calls.
		/// </summary>
		static readonly List<ZNetView> _mine = new List<ZNetView>();
	}

	// The summoned wolf: expires on its clock, hunts enemies near its summoner and runs back when there are none.
	internal sealed class SpiritWolf : MonoBehaviour
	{
		/// <summary>
		/// Private MonsterAI targeting fields, written directly so the wolf can be pointed at a
		/// target without waiting for it to notice one.
		/// </summary>
		static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
		static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastPos = AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
		static readonly AccessTools.FieldRef<MonsterAI, bool> BeenThere = AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
		static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
		// BaseAI.SetAlerted is non-public, so it is called by reflection.
		static readonly MethodInfo Alert = AccessTools.Method(typeof(BaseAI), "SetAlerted");

		float _next;
		ZNetView _nv;
		Character _wolf;
		MonsterAI _ai;
		// closer than this to its summoner, the return runs at normal speed
		const float NearYou = 5f;
		bool _returning;
		// the wolf's own speeds, -1 until first read, so the boost can be put back exactly
		float _baseRun = -1f, _baseSpeed;
		bool _boosted;

		void Awake()
		{
			_nv = GetComponent<ZNetView>();
			_wolf = GetComponent<Character>();
			_ai = GetComponent<MonsterAI>();
		}

		void Update()
		{
			// This runs every frame, not on the half-second tick, so a wolf that is returning
			// can't hold on to a target the AI picked in between.
			if (_returning && _ai != null && Target(_ai) != null) Target(_ai) = null;
			if (Time.time < _next) return;
			_next = Time.time + 0.5f;
			// Only the ZDO owner runs the logic below, so expiry and targeting are decided on one
			// client.
			if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || ZNet.instance == null) return;
			ZDO z = _nv.GetZDO();
			float until = z.GetFloat(ZallarexSummons.KUntil, 0f);
			Player owner = Player.GetPlayer(z.GetLong(ZallarexSummons.KSummoner, 0L));
			// A missing or passed expiry removes the wolf with a burst.
			if (until <= 0f || ZNet.instance.GetTimeSeconds() > until)
			{
				ZallaRex.Paladin.PalVisuals.Burst(transform.position + Vector3.up, 0.6f, ZallarexSummons.Magenta);
				ZNetScene.instance.Destroy(gameObject);
				return;
			}
			MonsterAI ai = GetComponent<MonsterAI>();
			// follow the summoner whenever it has nothing to follow
			if (ai != null && owner != null && ai.GetFollowTarget() == null) ai.SetFollowTarget(owner.gameObject);
			if (ai != null && owner != null)
				Hunt(ai, owner);
			else
				_returning = false;
			// The boost applies only while the wolf is returning and more than 5 m from its
			// summoner, compared as squared distances.
			bool rush = owner != null && (transform.position - owner.transform.position).sqrMagnitude > NearYou * NearYou;
			Boost(_returning && rush);
		}

		// speeds the wolf up while it returns, and puts its speeds back afterwards
		void Boost(bool on)
		{
			if (_wolf == null || on == _boosted) return;
			// The base speeds are captured the first time the boost changes, so turning it off
			// restores the exact original values.
			if (_baseRun < 0f) { _baseRun = _wolf.m_runSpeed; _baseSpeed = _wolf.m_speed; }
			// The multiplier is at least 1, so a config value below 1 can't slow the wolf down.
			float mult = on ? Mathf.Max(1f, ZallarexSummons.ReturnSpeed?.Value ?? 3f) : 1f;
			_wolf.m_runSpeed = _baseRun * mult;
			_wolf.m_speed = _baseSpeed * mult;
			_boosted = on;
		}

		// Keeps a live enemy target within range of the summoner; otherwise
		// switches to the nearest enemy in range, and with none it comes back.
		void Hunt(MonsterAI ai, Player owner)
		{
			float range = ZallarexSummons.AggroRange?.Value ?? 30f;
			_returning = false;
			if (range <= 0f) return;
			Character wc = _wolf;
			if (wc == null || wc.IsDead()) return;
			Vector3 at = owner.transform.position;
			Character cur = Target(ai);
			// A live enemy still within range of the summoner is kept. Zeroing the time since it
			// was sensed makes the AI treat it as just sensed.
			if (cur != null && !cur.IsDead() && BaseAI.IsEnemy(wc, cur) && (cur.transform.position - at).sqrMagnitude <= range * range) { SinceSensed(ai) = 0f; return; }
			Character best = null;
			// The search starts at range squared, so only enemies strictly inside the range can
			// win; the nearest one to the summoner is kept, not the one nearest to the wolf.
			float bestSq = range * range;
			foreach (Character c in Character.GetAllCharacters())
			{
				if (c == null || c == wc || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(wc, c))
					continue;
				// animals, dverger, player-spawned creatures and training dummies aren't targets
				Character.Faction f = c.GetFaction();
				if (f == Character.Faction.AnimalsVeg || f == Character.Faction.Dverger || f == Character.Faction.TrainingDummy || f == Character.Faction.PlayerSpawned) continue;
				float sq = (c.transform.position - at).sqrMagnitude;
				if (sq < bestSq) { bestSq = sq; best = c; }
			}
			if (best == null)
			{
				_returning = true;            // nothing in range: home, and run on the way
				if (cur != null) Target(ai) = null;
				// Clearing the alert state by reflection lets the wolf drop out of combat mode; a
				// failed call is ignored.
				try { Alert?.Invoke(ai, new object[] { false }); } catch { }
				return;
			}
			if (best == cur) return;          // it's already on the closest enemy: leave it alone
			// set the target and the pursuit state so it goes straight for it
			Target(ai) = best;
			// The last known position is set to the new target and marked as not yet reached, so
			// the wolf heads there instead of searching its old spot.
			LastPos(ai) = best.transform.position;
			BeenThere(ai) = false;
			SinceSensed(ai) = 0f;
			try { Alert?.Invoke(ai, new object[] { true }); } catch { }
		}
	}
}
