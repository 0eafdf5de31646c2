/*
 * Tracks which player lit each burn and, when a burn tick does damage, rolls to copy that burn's
 * remaining fire onto the nearest other hostile character. The RPC_Damage patch records the
 * attacking player in HitBy. While that is set, the AddFireDamage patch calls FireAdded, which
 * stores the caster and their chance in Burns. The SE_Burning patch compares fire left before and
 * after each update and calls Ticked. Ticked picks a target and sends a routed RPC, and the
 * machine that owns the target lights it in Receive. Every 2 seconds the local player's chance is
 * published to their ZDO so other machines can read it, and every 5 seconds Burns is pruned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Chain Ignition — a Mage talent. Each tick of a burn the player put on an
    /// enemy has a chance to hand the burn's remaining fire to the nearest other
    /// enemy in range. A critical tick doubles the chance.
    /// </summary>
    internal static class ChainIgnition
    {
        internal const string TalentId = "MF_ChainIgnition";
        /// <summary>
        /// Talents.Stat(StatKey) is used as a percentage: Ticked compares it against Random.value *
        /// 100, so a stat of 10 gives a 10% chance per damaging tick, and 20% on a critical tick.
        /// </summary>
        internal const string StatKey = "chainignition";
        /// <summary>
        /// Measured between transform positions, with the candidate's own radius added on top.
        /// </summary>
        internal const float Radius = 15f;
        internal const float CritMult = 2f;

        private const string ZdoKey = "ZallaRex_ChainIgn";
        private const string Rpc = "ZallaRex_ChainIgnite";

        /// <summary>
        /// ZDO float key under which each player publishes their current chance.
        /// </summary>
        private static readonly int ZdoHash = StringExtensionMethods.GetStableHashCode(ZdoKey);

        // m_fireDamageLeft / m_fireDamagePerHit: the jump carries on the burn's own
        // remainder rather than recomputing it.
        private static readonly AccessTools.FieldRef<SE_Burning, float> FireLeft =
            Ref("m_fireDamageLeft");
        /// <summary>
        /// Ref yields null if a field can't be found, and every use checks for that; Ticked then
        /// reads 0 and no jump happens.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Burning, float> FirePerHit =
            Ref("m_fireDamagePerHit");

        /// <summary>The player whose hit is being applied, down the call this method opened.</summary>
        [ThreadStatic] internal static Player HitBy;

        /// <summary>
        /// Starts at -1 so the first Share always writes, because a published chance is never below
        /// 0.
        /// </summary>
        private static float _shared = -1f;
        private static float _nextShare;
        private static bool _messages;
        /// <summary>
        /// The routed RPC instance the handler was registered on; when ZRoutedRpc.instance changes,
        /// Register runs again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        // Each burned character remembers the player who lit it and the chance
        // while it is burning; both go when it stops.
        private sealed class Lit
        {
            public ZDOID Player;
            public float Chance;
        }

        /// <summary>
        /// Local to this machine: it only knows burns whose fire was added here, plus targets it
        /// lit in Receive.
        /// </summary>
        private static readonly Dictionary<Character, Lit> Burns = new Dictionary<Character, Lit>();

        private static AccessTools.FieldRef<SE_Burning, float> Ref(string f)
        {
            try { return AccessTools.FieldRefAccess<SE_Burning, float>(f); }
            catch { return null; }
        }

        internal static void Share(Player p)
        {
            // Throttled to one attempt every 2 seconds, even when the later ownership check
            // returns early.
            if (Time.time < _nextShare) return;
            _nextShare = Time.time + 2f;

            float chance = Mathf.Max(0f, Talents.Stat(StatKey));

            ZNetView z = p.GetComponent<ZNetView>();
            if (z == null || !z.IsValid() || !z.IsOwner()) return;
            // Also compares against the ZDO value, so a ZDO that lost or changed the key is
            // written again.
            if (Mathf.Approximately(chance, _shared) &&
                Mathf.Approximately(chance, z.GetZDO().GetFloat(ZdoHash, -1f))) return;

            z.GetZDO().Set(ZdoHash, chance);
            _shared = chance;
        }

        private static float ChanceOf(Player p)
        {
            if (p == null) return 0f;
            // The local player reads the talent directly; other players only have what they
            // published, and 0 if they never did.
            if (p == Player.m_localPlayer) return Mathf.Max(0f, Talents.Stat(StatKey));
            ZNetView z = p.GetComponent<ZNetView>();
            ZDO zdo = z != null && z.IsValid() ? z.GetZDO() : null;
            return zdo == null ? 0f : zdo.GetFloat(ZdoHash, 0f);
        }

        /// <summary>Called from the burn patch whenever fire is added to a character.</summary>
        internal static void FireAdded(Character c, float amount)
        {
            if (c == null || amount <= 0f) return;

            // HitBy is non-null only inside RPC_Damage, so fire added outside a player's hit gives
            // a chance of 0.
            Player p = HitBy;
            float chance = ChanceOf(p);
            if (chance > 0f)
            {
                // Overwrites any earlier entry, so the most recent caster who has the talent owns
                // the burn.
                Burns[c] = new Lit { Player = p.GetZDOID(), Chance = chance };
                return;
            }

            // Left over from a previous caster whose talent has since gone.
            if (!c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning))
                Burns.Remove(c);
        }

        /// <summary>A burn dealt a tick of damage; roll for a jump.</summary>
        internal static void Ticked(SE_Burning burn, bool crit)
        {
            Character c = burn != null ? burn.m_character : null;
            if (c == null || !Burns.TryGetValue(c, out Lit lit) || lit.Chance <= 0f) return;

            // Example: a chance of 12 on a critical tick becomes 24, and a roll of 17.3 is below
            // it, so the burn jumps.
            float chance = lit.Chance * (crit ? CritMult : 1f);
            float roll = UnityEngine.Random.value * 100f;
            if (c.IsDead() || roll >= chance) return;

            float left = FireLeft != null ? FireLeft(burn) : 0f;
            float per = FirePerHit != null ? FirePerHit(burn) : 0f;
            // A burn without a positive m_ttl gets 0 seconds here and is rejected on the next
            // line.
            float secs = burn.m_ttl > 0f ? Mathf.Max(0f, burn.GetRemaningTime()) : 0f;
            // The source burn is not reduced; its remainder, per-hit value and time are copied to
            // the new target.
            if (left <= 0f || per <= 0f || secs <= 0.5f) return;

            Character to = Pick(c, lit.Player);
            if (to == null) return;

            Send(to, c.GetCenterPoint(), left, per, secs, lit.Player, crit, chance, c.m_name);
        }

        // The nearest live enemy in range, other than the one burning.
        private static Character Pick(Character from, ZDOID owner)
        {
            Player p = FindPlayer(owner);
            Character best = null;
            float bestDist = float.MaxValue;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == from || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;

                // If the owner isn't loaded on this machine, anything outside the Players faction
                // counts as a foe.
                bool foe = p != null ? BaseAI.IsEnemy(p, c) : c.GetFaction() != Character.Faction.Players;
                if (!foe) continue;

                float dist = Vector3.Distance(from.transform.position, c.transform.position);
                // Using >= keeps the first candidate found when two are at equal distance.
                if (dist > Radius + c.GetRadius() || dist >= bestDist) continue;

                // One this machine owns that already burns keeps its own fire.
                ZNetView z = c.GetComponent<ZNetView>();
                // Only burning targets that this machine owns are known to be skipped here; a
                // target owned elsewhere that is already burning is rejected in Receive.
                if (z != null && z.IsValid() && z.IsOwner() &&
                    c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning))
                    continue;

                best = c;
                bestDist = dist;
            }

            return best;
        }

        private static Player FindPlayer(ZDOID id)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetZDOID() == id) return p;
            }
            return null;
        }

        internal static void MessageCommand(Terminal.ConsoleEventArgs args)
        {
            // Only changes whether jump messages show on this machine; jumps happen either way.
            _messages = !_messages;
            args.Context.AddString(_messages
                ? "Chain Ignition messages on: you'll see a message each time one of your burns jumps. Type zallarex_chainmsg again to turn them off."
                : "Chain Ignition messages off.");
        }

        private static void ShowJump(string from, string to, float left, float secs, bool crit, float chance)
        {
            // Empty names show as "an enemy"; other names pass through localization.
            string L(string n) =>
                !string.IsNullOrEmpty(n) ? Localization.instance.Localize(n) : "an enemy";

            string text = $"Chain Ignition: burn jumped from {L(from)} to {L(to)} ({left:0} fire over {secs:0.0} s, {chance:0.#}% chance{(crit ? ", critical tick" : "")})";
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            Plugin.Log.LogInfo(text);
        }

        internal static void Register()
        {
            // Safe to call every frame: it does nothing while the instance is unchanged or
            // missing.
            if (_registeredOn == ZRoutedRpc.instance || ZRoutedRpc.instance == null) return;
            _registeredOn = ZRoutedRpc.instance;

            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (long sender, ZPackage pkg) =>
            {
                try { Receive(pkg); }
                catch (Exception e)
                {
                    // Errors from a malformed package are dropped and logged only when debug
                    // logging is on.
                    if (Plugin.DebugLog.Value)
                        Plugin.Log.LogInfo("Chain Ignition: " + e.Message);
                }
            });
        }

        private static void Send(Character to, Vector3 from, float left, float per, float secs,
            ZDOID owner, bool crit, float chance, string fromName)
        {
            // Makes sure the handler exists on this machine before the RPC goes out.
            Register();

            // The write order must match the read order in Receive.
            ZPackage pkg = new ZPackage();
            pkg.Write(to.GetZDOID());
            pkg.Write(from);
            pkg.Write(left);
            pkg.Write(per);
            pkg.Write(secs);
            pkg.Write(owner);
            pkg.Write(crit);
            pkg.Write(chance);
            pkg.Write(fromName ?? "");
            pkg.Write(to.m_name ?? "");

            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        // Runs everywhere; only the owner of the new target lights it.
        private static void Receive(ZPackage pkg)
        {
            ZDOID target = pkg.ReadZDOID();
            // The source point is read only to move past it.
            pkg.ReadVector3();
            float left = pkg.ReadSingle();
            float per = pkg.ReadSingle();
            float secs = pkg.ReadSingle();
            ZDOID owner = pkg.ReadZDOID();

            bool crit = false;
            float chance = 0f;
            string fromName = "";
            string toName = "";
            // The last four fields are optional; a package that ends after the owner still lights
            // the target, with no crit, zero chance and blank names.
            if (pkg.GetPos() < pkg.Size())
            {
                crit = pkg.ReadBool();
                chance = pkg.ReadSingle();
                fromName = pkg.ReadString();
                toName = pkg.ReadString();
            }

            // The message shows only on the caster's machine, and only when messages are turned
            // on.
            if (_messages && Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == owner)
                ShowJump(fromName, toName, left, secs, crit, chance);

            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            ZNetView z = go != null ? go.GetComponent<ZNetView>() : null;
            // Only the machine that owns the target applies the burn, so it is lit once.
            if (c == null || c.IsDead() || z == null || !z.IsValid() || !z.IsOwner()) return;

            if (c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)) return;

            SE_Burning burn = c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
            if (burn == null) return;

            // The fresh burn's values are replaced with the copied remainder; its duration is at
            // least 0.5 s, and ResetTime restarts its clock.
            if (FireLeft != null) FireLeft(burn) = left;
            if (FirePerHit != null) FirePerHit(burn) = per;
            if (burn.m_ttl > 0f) burn.m_ttl = Mathf.Max(0.5f, secs);
            burn.ResetTime();

            // The next jump uses the owner's current chance; if the owner isn't loaded here, the
            // chance is 0, no entry is made, and the chain stops.
            float next = ChanceOf(FindPlayer(owner));
            if (next > 0f)
                Burns[c] = new Lit { Player = owner, Chance = next };

            try { MageFx.Impact("StaffFireball", c.GetCenterPoint(), 0.6f, false); }
            catch { }
        }

        internal static void Clean()
        {
            if (Burns.Count == 0) return;

            // Removals are collected first, because the dictionary can't be changed while it is
            // being enumerated; the null check also catches destroyed Unity objects.
            List<Character> gone = new List<Character>();
            foreach (KeyValuePair<Character, Lit> kv in Burns)
            {
                if (kv.Key == null || kv.Key.IsDead() ||
                    !kv.Key.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning))
                    gone.Add(kv.Key);
            }

            foreach (Character c in gone)
                Burns.Remove(c);
        }
    }
}

namespace ZallaRex.Mage
{
    /// <summary>Remembers which player's hit is being applied.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ChainIgnitionSourcePatch
    {
        /// <summary>
        /// __1 is RPC_Damage's second parameter, the HitData.
        /// </summary>
        static void Prefix(HitData __1)
        {
            try { ChainIgnition.HitBy = __1?.GetAttacker() as Player; }
            catch { ChainIgnition.HitBy = null; }
        }

        /// <summary>
        /// Cleared after the hit so that fire added later isn't credited to this player.
        /// </summary>
        static void Postfix() { ChainIgnition.HitBy = null; }
    }

    [HarmonyPatch(typeof(Character), "AddFireDamage")]
    internal static class ChainIgnitionFirePatch
    {
        // Notes who lit the fire, while the hit that carries it is being applied.
        static void Prefix(Character __instance, float __0)
        {
            try { ChainIgnition.FireAdded(__instance, __0); }
            catch { }
        }
    }

    /// <summary>Tells Chain Ignition when a burn deals a tick of damage.</summary>
    [HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect")]
    internal static class ChainIgnitionTickPatch
    {
        static AccessTools.FieldRef<SE_Burning, float> Get()
        {
            try { return AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft"); }
            catch { return null; }
        }

        /// <summary>
        /// A separate accessor for the same field that ChainIgnition reads, so this patch works on
        /// its own.
        /// </summary>
        static readonly AccessTools.FieldRef<SE_Burning, float> Left = Get();

        // Read before and after: comparing the two is what says whether damage
        // was applied this tick at all.
        static void Prefix(SE_Burning __instance, out float __state)
        {
            __state = Left != null ? Left.Invoke(__instance) : 0f;
            // Cleared first, so only a crit flagged during this update, on this burn's character,
            // counts.
            DotCrits.CritOn = null;
        }

        static void Postfix(SE_Burning __instance, float __state)
        {
            try
            {
                bool crit = DotCrits.CritOn != null && DotCrits.CritOn == __instance.m_character;
                DotCrits.CritOn = null;
                // Ticked is called only when the fire left actually dropped during this update.
                if (Left != null && Left.Invoke(__instance) < __state)
                    ChainIgnition.Ticked(__instance, crit);
            }
            catch { }
        }
    }

    /// <summary>Shares the local player's chance and keeps the list of burns clean.</summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class ChainIgnitionTickShare
    {
        private static float _nextClean;

        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                ChainIgnition.Register();
                ChainIgnition.Share(__instance);
                if (Time.time > _nextClean)
                {
                    // Burns is pruned every 5 seconds rather than every frame.
                    _nextClean = Time.time + 5f;
                    ChainIgnition.Clean();
                }
            }
            catch { }
        }
    }
}
