using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Gear: the bonuses from item SECONDARY stats that do something in play.
    // Elemental procs, added weapon damage, eitr leech, Slow, Chain Lightning, Explosive bolt,
    // Trophy Taker / Plunder (drops on a kill), Recall (a thrown item that comes back),
    // Indomitable, Indestructible / Self-Repair, summon damage and health, attack speed.
    internal static class GearStats
    {
        /// <summary>
        /// The Time.time before which Chain Lightning cannot fire again.
        /// </summary>
        private static float _chainReady;

        private static Player Me => Player.m_localPlayer;

        internal static void Register()
        {
            MovementSkills.Blocked.Add(OnBlocked);
            SkillEffects.AttackSpeed.Add(c => c != null && c == Player.m_localPlayer ? 1f + AttackSpeedPct() / 100f : 1f);
            SkillEffects.AttackSpeed.Add(Paladin.PalConviction.AttackSpeed);
            // SlowFor and SlowedAttackSpeed do nothing until this sets SlowHash to a nonzero
            // value.
            SlowHash = SkillEffects.Debuff("gearslow", "Slowed", "dmg_frost");
            SkillEffects.AttackSpeed.Add(SlowedAttackSpeed);
            SkillEffects.AfterHit.Add(OnAfterHit);
            SkillEffects.DamageDealt.Add(SummonDamage);
        }

        // -- block -------------------------------------------------------------------

        // On a block (or a parry) the blocker's block damage hits back at the character who hit
        // you. A parry multiplies it.
        private static void OnBlocked(bool parry, HitData hit, Character attacker, float blocked)
        {
            if (Me == null || Me.IsDead() || Progress.Current == null) return;
            if (hit == null || hit.m_ranged) return;     // an arrow cannot come back off a shield
            // Other players are never hit back.
            if (attacker == null || attacker == Me || attacker.IsDead() || attacker.IsPlayer()) return;

            float dmg = Talents.Stat("blockdamage");
            if (dmg <= 0f) return;
            if (parry) dmg *= ZallarexLoot.ParryMult();

            HitData h = SkillEffects.NewHit(attacker, Skills.SkillType.Blocking, Me.transform.position);
            h.m_damage.m_damage = dmg;
            SkillEffects.ProcHit(attacker, h);
        }

        // -- outgoing (pre-Damage, so the armor in the hit is the target's own) ---------------

        private static readonly string[] ProcKeys = { "procfire", "procfrost", "proclightning", "procpoison" };

        // Flat added elemental damage on a hit you make - added to the hit before [Damage] resists
        // it. A strike that rolls no proc leaves the hit untouched.
        internal static void OnOutgoing(Character target, HitData hit)
        {
            Player me = Me;
            if (me == null || target == null || hit == null || target == me) return;
            if (target.IsPlayer() || target.IsDead()) return;
            if (hit.GetAttacker() != me) return;        // a proc is the wielder's, not a riposte off a shield
            if (Progress.Current == null || !WeaponHit(hit)) return;

            // Each element rolls on its own at this same chance. At 20% with fire and frost both
            // set, both land together 4% of the time.
            float p = ZallarexLoot.ProcChancePct() / 100f;
            if (p <= 0f) return;
            for (int i = 0; i < ProcKeys.Length; i++)
            {
                float v = Talents.Stat(ProcKeys[i]);
                // No roll is drawn for an element the gear does not carry.
                if (v <= 0f || UnityEngine.Random.value >= p) continue;
                switch (i)
                {
                    case 0: hit.m_damage.m_fire += v; break;
                    case 1: hit.m_damage.m_frost += v; break;
                    case 2: hit.m_damage.m_lightning += v; break;
                    default: hit.m_damage.m_poison += v; break;
                }
            }
        }

        // Added damage on a weapon - on whatever kind the weapon already deals most of.
        internal static void AddWeaponDamage(ItemDrop.ItemData item, ref HitData.DamageTypes d)
        {
            float v = ZallarexLoot.SecondaryValue(item, "weapondamage");
            if (v <= 0f) return;
            float best = Mathf.Max(Mathf.Max(Mathf.Max(d.m_blunt, d.m_slash), Mathf.Max(d.m_pierce, d.m_fire)),
                                   Mathf.Max(Mathf.Max(d.m_frost, d.m_lightning), Mathf.Max(d.m_poison, d.m_spirit)));
            if (best <= 0f) return;
            // Ties go to slash, then pierce, then blunt, then the elements in order. With blunt 20
            // and slash 20, slash gets the bonus. A result with no damage gets nothing.
            if (d.m_slash == best) d.m_slash += v;
            else if (d.m_pierce == best) d.m_pierce += v;
            else if (d.m_blunt == best) d.m_blunt += v;
            else if (d.m_fire == best) d.m_fire += v;
            else if (d.m_frost == best) d.m_frost += v;
            else if (d.m_lightning == best) d.m_lightning += v;
            else if (d.m_poison == best) d.m_poison += v;
            else d.m_spirit += v;
        }

        private static bool WeaponHit(HitData hit)
        {
            if (hit == null) return false;
            // A hit dealt while SkillEffects.InProc is set, or a magic hit, never counts as a
            // weapon hit, so procs do not set each other off.
            if (SkillEffects.InProc || MagicSchools.IsMagic(hit.m_skill)) return false;
            if (HitKinds.IsValheimTick(hit)) return false;       // Fire / Poison ticks make no new hits
            // Physical damage is required, so a purely elemental hit, such as an explosion or a
            // fire-only proc hit, starts nothing.
            return hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce > 0f;
        }

        // -- after a hit ----------------------------------------------------------------

        // What a hit does, once it lands.
        private static void OnAfterHit(Character target, HitData hit, bool crit)
        {
            Player me = Me;
            if (me == null || target == null || Progress.Current == null) return;
            if (!WeaponHit(hit)) return;

            // Elemental damage adds itself to the hit in [OnOutgoing]. This stage pays out
            // eitr leech, slow and chain lightning.

            // eitr leech - a cut of the damage this hit actually did comes back as eitr
            float st = Talents.Stat("eitrleech");
            // A 200-damage hit with 5 leech returns 10 eitr.
            if (st > 0f && hit.GetTotalDamage() > 0f) me.AddEitr(hit.GetTotalDamage() * st / 100f);

            // Capped by SlowCapPct. Bosses are exempt. Each hit renews the slow for 2 s.
            float slow = Mathf.Min(Talents.Stat("slow"), ZallarexLoot.SlowCapPct());
            if (slow > 0f && !target.IsBoss() && !target.IsDead())
                SkillEffects.Debuff(target, SlowHash, 2f, 1, slow);

            float chain = Talents.Stat("chainlightning");
            // At 15, one hit in about seven fires it, but never inside the cooldown.
            if (chain > 0f && Time.time >= _chainReady && !target.IsDead() && UnityEngine.Random.value < chain / 100f)
            {
                Mage.Mage_ChainLightning spell = ChainSpell();
                if (spell != null)
                {
                    // The cooldown starts only when the spell exists, so a failed lookup does not
                    // use it up.
                    _chainReady = Time.time + ZallarexLoot.ChainCooldownSeconds();
                    spell.CastFromGear(me, target, ChainRank(BestLevel(me, "chainlightning")));
                }
            }
        }

        // The class that carries the Chain attack, found once.
        private static Mage.Mage_ChainLightning _chainSpell;
        internal static Mage.Mage_ChainLightning ChainSpell()
        {
            // Only a found spell is cached. While none exists, every call searches again.
            if (_chainSpell != null) return _chainSpell;
            foreach (ZallarexClass c in Classes.All)
                foreach (ZallarexSkill s in c.Skills)
                {
                    Mage.Mage_ChainLightning cl = s as Mage.Mage_ChainLightning;
                    if (cl != null) return _chainSpell = cl;
                }
            return null;
        }

        // The spell's own rank, at this item's level.
        internal static int ChainRank(int itemLevel)
        {
            Mage.Mage_ChainLightning cl = ChainSpell();
            // Both the item level and the result are held to at least 1.
            return cl != null ? Mathf.Max(1, ZallarexUtils.RankAt(cl, Mathf.Max(1, itemLevel))) : 1;
        }

        // The highest level among the wielder's equipped items carrying this stat.
        private static int BestLevel(Player p, string key)
        {
            // Starts at 1, so if nothing carries the stat the level is 1.
            int best = 1;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                if (ZallarexLoot.SecondaryValue(it, key) > 0f) best = Mathf.Max(best, ZallarexLoot.LevelOf(it));
            return best;
        }

        // Marks a bow or crossbow shot of the local wielder with the explosive stat.
        internal static void MarkArrow(Projectile pr, Character owner, ItemDrop.ItemData weapon)
        {
            if (pr == null || owner == null || owner != Player.m_localPlayer) return;
            if (weapon?.m_shared == null || Progress.Current == null) return;
            Skills.SkillType st = weapon.m_shared.m_skillType;
            if (st != Skills.SkillType.Bows && st != Skills.SkillType.Crossbows) return;

            float ex = Talents.Stat("explosive");
            if (ex <= 0f) return;
            // ConditionalWeakTable.Add throws on a key that is already present, so any earlier
            // entry goes first.
            _explosive.Remove(pr);
            _explosive.Add(pr, ex);
        }

        // Keyed by the projectile, not worn on it.
        private static readonly ConditionalWeakTable<Projectile, object> _explosive =
            new ConditionalWeakTable<Projectile, object>();

        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
            AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");

        // Explosive bolt, made on the projectile's own impact - it pays once.
        internal static void ArrowLanded(Projectile pr, Vector3 at)
        {
            object ex;
            if (pr == null || !_explosive.TryGetValue(pr, out ex)) return;
            // An impact without a hit leaves the entry in place. A real hit removes it, so a
            // repeat call pays nothing.
            if (!DidHit(pr)) return;
            _explosive.Remove(pr);
            HitData.DamageTypes d = pr.m_damage;
            // 30 pierce plus 10 fire at 25 explosive gives 10 fire to each enemy in range.
            float fire = (d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning +
                          d.m_poison + d.m_spirit + d.m_damage) * (float)ex / 100f;
            if (fire > 0f) Explode(at, fire);
        }

        private static void Explode(Vector3 at, float fire)
        {
            foreach (Character c in SkillEffects.EnemiesNear(at, ZallarexLoot.ExplosionRadius(), null))
            {
                // Each enemy gets its own fire-only hit. That hit fails WeaponHit, so it triggers
                // no leech, slow or chain.
                HitData h = SkillEffects.NewHit(c, Skills.SkillType.None, at);
                h.m_damage.m_fire = fire;
                SkillEffects.ProcHit(c, h);
            }
            try
            {
                // The damage is already dealt. A failing effect is ignored.
                Mage.MageFx.Impact("StaffFireball", at, 1f, false);
            }
            catch { }
        }

        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static readonly string[] Valuables = { "Ruby", "AmberPearl", "Amber" };

        // Plunder: valuables adding up to about the target worth - at least the cheapest one.
        private static int AddValuables(List<KeyValuePair<GameObject, int>> list, int target)
        {
            // Returns the worth added, or 0 when ObjectDB is missing or no valuable has a positive
            // value.
            if (ObjectDB.instance == null) return 0;
            var pick = new List<(GameObject prefab, int value)>();
            foreach (string n in Valuables)
            {
                GameObject p = ObjectDB.instance.GetItemPrefab(n);
                int v = p != null ? p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_value ?? 0 : 0;
                if (v > 0) pick.Add((p, v));
            }
            if (pick.Count == 0) return 0;

            var add = new Dictionary<GameObject, int>();
            int left = target, total = 0;
            // Picks at random among the items that still fit, at most 100 times. Items worth 30
            // and 10 against a target of 45 might give 30 + 10, leaving 5 that nothing fits.
            for (int guard = 0; guard++ < 100;)
            {
                List<(GameObject prefab, int value)> fit = pick.FindAll(it => it.value <= left);
                if (fit.Count == 0) break;
                (GameObject prefab, int value) = fit[UnityEngine.Random.Range(0, fit.Count)];
                add[prefab] = add.TryGetValue(prefab, out int c) ? c + 1 : 1;
                left -= value;
                total += value;
            }
            // A target below the cheapest value still gives one cheapest item, so the total can
            // exceed the target.
            if (total == 0)
            {
                (GameObject prefab, int value) cheapest = pick[0];
                foreach ((GameObject prefab, int value) it in pick) if (it.value < cheapest.value) cheapest = it;
                add[cheapest.prefab] = 1;
                total = cheapest.value;
            }
            // One entry per prefab, carrying its count. Existing entries in the list are not
            // merged.
            foreach (KeyValuePair<GameObject, int> kv in add) list.Add(kv);
            return total;
        }

        private static UnityEngine.GameObject TrophyOf(CharacterDrop drop)
        {
            if (drop.m_drops == null) return null;
            foreach (CharacterDrop.Drop d in drop.m_drops)
                // A trophy is the first drop whose prefab name starts with "Trophy".
                if (d?.m_prefab != null && d.m_prefab.name.StartsWith("Trophy")) return d.m_prefab;
            return null;
        }

        internal static bool Recalls(Projectile pr)
        {
            return pr?.m_spawnItem != null && ZallarexLoot.SecondaryValue(pr.m_spawnItem, "recall") > 0f;
        }

        internal static void RecallFar(Projectile pr)
        {
            Player me = Me;
            if (!Recalls(pr) || me == null || ProjOwner(pr) != me) return;
            // Acts only beyond 80 m. Comparing squared lengths avoids a square root.
            if ((me.transform.position - pr.transform.position).sqrMagnitude < 80f * 80f) return;
            var nv = pr.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;     // the owner recalls it, once
            // The item drops where the projectile is, then its thrower is asked to pick it up.
            IssueRecall(ItemDrop.DropItem(pr.m_spawnItem, 0, pr.transform.position, pr.transform.rotation), pr);
            pr.m_spawnItem = null;            // whatever hits the ground now, it stays
            // And it is gone - otherwise the throwing axe is dropped AND comes back.
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(pr.gameObject);
        }

        [ThreadStatic] internal static Projectile Landing;

        private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        internal static void RegisterRecall(Player p)
        {
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            // Every player's view gets the handler, but OnRecall acts only on the local player.
            nv.Register<ZDOID>(RpcRecall, (long _, ZDOID zid) => OnRecall(p, zid));
        }

        // The thrower picks the dropped item up again.
        private static void OnRecall(Player p, ZDOID id)
        {
            // Only the client where this player is the local one picks the item up.
            if (p == null || p != Player.m_localPlayer || p.IsDead() || ZNetScene.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(id);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            drop.Pickup(p);
        }

        internal static void IssueRecall(ItemDrop drop, Projectile pr)
        {
            if (drop == null || pr == null) return;
            var owner = ProjOwner(pr) as Player;
            var onv = owner != null ? owner.GetComponent<ZNetView>() : null;
            var dnv = drop.GetComponent<ZNetView>();
            if (onv == null || !onv.IsValid() || dnv == null || !dnv.IsValid()) return;
            onv.InvokeRPC(RpcRecall, dnv.GetZDO().m_uid);      // the thrower makes it his
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>
            LeftItem = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // Indomitable: the local player is blocking with an off-hand shield that carries the stat.
        internal static bool Indomitable(Character c)
        {
            var p = c as Player;
            // Only while blocking, and only with the shield held in the left hand.
            if (p == null || p != Player.m_localPlayer || !p.IsBlocking()) return false;
            var left = LeftItem(p);
            return left?.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                   ZallarexLoot.SecondaryValue(left, "indomitable") > 0f;
        }

        // Indestructible: equipped items with the stat are kept at full durability.
        internal static void KeepIndestructible(Player p)
        {
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                // Items without durability are skipped.
                if (it?.m_shared == null || !it.m_shared.m_useDurability) continue;
                if (ZallarexLoot.SecondaryValue(it, "indestructible") <= 0f) continue;
                float max = it.GetMaxDurability();
                if (it.m_durability < max) it.m_durability = max;
            }
        }

        // Self-Repair: every carried item with the stat gets back that percent of its max
        // durability per minute.
        internal static void SelfRepair(Player p, float seconds)
        {
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                if (it?.m_shared == null || !it.m_shared.m_useDurability) continue;
                float v = ZallarexLoot.SecondaryValue(it, "selfrepair");
                if (v <= 0f) continue;
                float max = it.GetMaxDurability();
                if (it.m_durability < max)
                    it.m_durability = Mathf.Min(max, it.m_durability + max * v / 100f * seconds / 60f);
            }
        }

        internal const string KLight = "zallarex_gear_light";
        internal const string KTrophy = "zallarex_gear_trophy";
        internal const string KPlunder = "zallarex_gear_plunder";
        internal const string KSummonHp = "zallarex_gear_sumhp";

        private static int SlowHash;

        // A last value is kept and only written when it moves.
        private static Player _pubFor;
        private static float _pubLight, _pubTrophy, _pubPlunder;

        // -- Slow ---------------------------------------------------------------

        internal static void SlowFor(Character c, float seconds, float pct)
        {
            if (c == null || c.IsPlayer() || SlowHash == 0) return;
            SkillEffects.Debuff(c, SlowHash, seconds, 1, pct);
        }

        private static float SlowedAttackSpeed(Character c)
        {
            if (c == null || c.IsPlayer() || SlowHash == 0) return 1f;
            SE_ZallaRex_SkillDebuff se = c.GetSEMan()?.GetStatusEffect(SlowHash) as SE_ZallaRex_SkillDebuff;
            if (se == null) return 1f;
            // The modifier is negative when slowed. -0.3 gives 0.7, held between 0.1 and 1.
            return Mathf.Clamp(1f + se.m_speedModifier, 0.1f, 1f);
        }

        internal static float Cut(string key)
        {
            if (Progress.Current == null) return 0f;
            // The percent is held between 0 and StaminaCapPct and returned as a fraction, so 15
            // becomes 0.15.
            return Mathf.Clamp(Talents.Stat(key), 0f, ZallarexLoot.StaminaCapPct()) / 100f;
        }

        internal static bool Worn(Player p, string key)
        {
            if (p == null) return false;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
                if (ZallarexLoot.SecondaryValue(it, key) > 0f) return true;
            return false;
        }

        internal static float AttackSpeedPct()
        {
            if (Player.m_localPlayer == null || Progress.Current == null) return 0f;
            // With no config entry the cap is 50. A negative cap is treated as 0.
            return Mathf.Clamp(Talents.Stat("attackspeed"), 0f, Mathf.Max(0f, ZallarexLoot.GearAttackSpeedCap?.Value ?? 50f));
        }

        // -- summons ---------------------------------------------------------------

        private static float SummonDamage(Character attacker, Character target, HitData hit)
        {
            if (Progress.Current == null || !MagicBonuses.IsMySummon(attacker)) return 1f;
            float v = Talents.Stat("summondmg");
            // At 40, summons deal ×1.4.
            return v > 0f ? 1f + v / 100f : 1f;
        }

        // Raises each of my summons' max health once, keeping its health fraction.
        internal static void SummonHealth()
        {
            if (Progress.Current == null) return;
            float v = Talents.Stat("summonhp");
            if (v <= 0f) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!MagicBonuses.IsMySummon(c)) continue;
                var nv = c.GetComponent<ZNetView>();
                // The flag lives on the summon's ZDO, so it is raised once per summon, even after
                // it changes owner.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || nv.GetZDO().GetBool(KSummonHp, false)) continue;
                // Max(1, …) avoids a division by zero. At 50/100 with 20, max becomes 120 and
                // health 60.
                float frac = c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
                c.SetMaxHealth(c.GetMaxHealth() * (1f + v / 100f));
                c.SetHealth(c.GetMaxHealth() * frac);
                nv.GetZDO().Set(KSummonHp, true);
            }
        }

        internal static void AddSkillBonuses(Player p, Dictionary<Skills.SkillType, float> d)
        {
            void Add(Skills.SkillType t, float v)
            {
                if (t == Skills.SkillType.None || v <= 0f) return;
                // Bonuses to the same skill add together. None and non-positive values are
                // ignored.
                d[t] = d.TryGetValue(t, out float c) ? c + v : v;
            }
            // Defense becomes whole levels, added to both Blocking and Dodge.
            float blk = Mathf.Round(Talents.Stat("defense"));
            Add(Skills.SkillType.Blocking, blk);
            Add(Skills.SkillType.Dodge, blk);
            float mv = Mathf.Round(Talents.Stat("moveskills"));
            Add(Skills.SkillType.Jump, mv);
            Add(Skills.SkillType.Run, mv);
            Add(Skills.SkillType.Sneak, mv);
            Add(Skills.SkillType.Swim, mv);

            if (p == null) return;
            // Weapon skill bonuses, off each equipped item.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                float v = ZallarexLoot.SecondaryValue(it, "weaponskill");
                // Items whose skill type is None add nothing.
                if (v > 0 && it.m_shared != null) Add(it.m_shared.m_skillType, Mathf.Round(v));
            }
        }

        private const string RpcRecall = "ZallaRex_GearRecall";

        // Publishes the local player's light, trophy and plunder values on its ZDO, so a kill
        // anywhere can read the killer's values.
        internal static void Publish(Player p)
        {
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (_pubFor != p)
            {
                _pubFor = p;
                _pubTrophy = _pubPlunder = _pubLight = -1f;
            }

            // With no progress, zeros are published so that old values do not linger.
            bool mine = Progress.Current != null;
            var z = nv.GetZDO();
            SetIfChanged(KLight, mine ? Mathf.Max(0f, Talents.Stat("light")) : 0f, ref _pubLight, ref z);
            SetIfChanged(KTrophy, mine ? Mathf.Max(0f, Talents.Stat("trophy")) : 0f, ref _pubTrophy, ref z);
            SetIfChanged(KPlunder, mine ? Mathf.Max(0f, Talents.Stat("plunder")) : 0f, ref _pubPlunder, ref z);
        }

        private static void SetIfChanged(string key, float v, ref float last, ref ZDO z)
        {
            // Unchanged values are not written again.
            if (Mathf.Approximately(v, last)) return;
            z.Set(key, v);
            last = v;
        }

        // Trophy Taker and Plunder: extra drops on a kill, read off the killer's published values.
        internal static void KillDrops(CharacterDrop drop, ref List<KeyValuePair<GameObject, int>> list)
        {
            Character c = drop != null ? drop.GetComponent<Character>() : null;
            // Tamed creatures and players never get these drops.
            if (c == null || c.IsPlayer() || c.IsTamed()) return;

            // The killer comes from the character's last hit, and only a player counts.
            Player p = LastHit(c)?.GetAttacker() as Player;
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;

            // These are the values the killer published, so a kill seen on another client still
            // reads them.
            float trophy = nv.GetZDO().GetFloat(KTrophy);
            float plunder = nv.GetZDO().GetFloat(KPlunder);
            if (trophy <= 0f && plunder <= 0f) return;

            bool mine = p == Player.m_localPlayer;
            // The list is created if it is null, so the caller receives the added drops.
            if (list == null) list = new List<KeyValuePair<GameObject, int>>();

            // A trophy value of 10 gives a 10% chance.
            if (trophy > 0f && UnityEngine.Random.value < trophy / 100f)
            {
                GameObject pre = TrophyOf(drop);
                // A trophy already in the drop list is not added again.
                bool dup = false;
                foreach (KeyValuePair<GameObject, int> kv in list)
                    if (kv.Key == pre) { dup = true; break; }
                if (pre != null && !dup)
                {
                    list.Add(new KeyValuePair<GameObject, int>(pre, 1));
                    if (mine) p.Message(MessageHud.MessageType.TopLeft, "Trophy Taker: a trophy!");
                }
            }
            if (plunder > 0f && UnityEngine.Random.value < plunder / 100f)
            {
                // A worth rolled within the configured range.
                ZallarexLoot.PlunderWorth(out int lo, out int hi);
                // The int overload of Random.Range excludes its upper bound, so hi + 1 makes hi
                // reachable.
                int worth = AddValuables(list, UnityEngine.Random.Range(lo, hi + 1));
                // Worth is 0 only when no valuable could be found. Only the local killer is told.
                if (worth > 0 && mine)
                    p.Message(MessageHud.MessageType.TopLeft, $"Plunder: valuables worth {worth}!");
            }
        }
    }
}
