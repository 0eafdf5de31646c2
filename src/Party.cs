/*
 * Keeps a client-side party roster in step over routed RPCs. The leader holds the authoritative
 * list and pushes it to every other member, invitees send their join request to the leader named
 * in the invite, and each client broadcasts its own stats twice a second. Tick drives the
 * per-frame work: it registers handlers once per ZRoutedRpc instance, sends stats, refreshes
 * minimap pins through PartyPins, and every two seconds compares the roster with the server's
 * player list to drop members or promote a new leader. PartyResetPatch wipes all of this when ZNet
 * is destroyed. PersonalLoot records which players hit a boss or Elite, broadcasts a credit naming
 * the eligible players when it dies, and each receiving client decides from that list and its own
 * roster whether to drop its own owner-tagged loot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Adventuring parties of up to five players. The leader keeps the
    /// roster (nothing is saved) and sends it to the other members; members
    /// share their stats and position, and anyone who stops showing up in
    /// the server's player list is dropped after a while.
    /// </summary>
    internal static class Party
    {
        /// <summary>
        /// The count includes the local player, so a leader can take four others; Invite, InviteId
        /// and OnJoin all check it against Members.Count.
        /// </summary>
        internal const int MaxSize = 5;

        // RPC names.
        private const string RpcInvite = "ZallaRex_PartyInvite";
        /// <summary>
        /// Register binds handlers under these exact strings, so every client must use the same
        /// names for the messages to reach them.
        /// </summary>
        private const string RpcJoin = "ZallaRex_PartyJoin";
        private const string RpcRoster = "ZallaRex_PartyRoster";
        private const string RpcLeave = "ZallaRex_PartyLeave";
        private const string RpcStats = "ZallaRex_PartyStats";
        private const string RpcKicked = "ZallaRex_PartyKicked";
        private const string RpcVouch = "ZallaRex_PartyVouch";

        // Invites are only honoured if they were recent.
        private const float InviteSeconds = 120f;
        // id -> invite time: who the leader has invited (and is still allowed
        // to take). Join requests from anyone else are ignored.
        private static readonly Dictionary<long, float> _invited =
            new Dictionary<long, float>();
        // A member is only dropped from the roster once the server has shown,
        // for this long, that they're not on it.
        private const float GoneSeconds = 20f;
        // Who we think each member's player id is, by name, for when the
        // server's list hasn't got their id yet (fresh connection).
        private static readonly Dictionary<string, long> _lastId = new Dictionary<string, long>();
        // Member id -> when the server stopped listing them.
        private static readonly Dictionary<long, float> _missingSince = new Dictionary<long, float>();

        // Client-side view of the roster (only populated while in one).
        internal static readonly List<PartyMember> Members = new List<PartyMember>();

        /// <summary>
        /// Leader id this client accepted an invite from; OnRoster takes a first roster only from
        /// this id, and only until _joiningUntil, which is set 30 seconds after Join is clicked.
        /// </summary>
        private static long _joining;
        private static float _joiningUntil;   // this client was invited by this leader
        internal static long LeaderId;
        /// <summary>
        /// A roster with only the local player in it does not count as a party; ClearIfAlone
        /// empties such a roster.
        /// </summary>
        internal static bool InParty => Members.Count > 1;
        /// <summary>
        /// Zero when ZNet is not up; Send treats a zero target as nobody and sends nothing.
        /// </summary>
        internal static long MyId => ZNet.instance ? ZNet.GetUID() : 0L;
        /// <summary>
        /// False outside a party even when LeaderId equals MyId, which is why OnJoin checks
        /// LeaderId separately while the roster holds only the leader-to-be.
        /// </summary>
        private static bool IsLeader => InParty && LeaderId == MyId;

        /// <summary>
        /// Called from every Tick; it does real work only when a new ZRoutedRpc instance appears,
        /// then drops any roster left from before and registers the party handlers together with
        /// those of the other modules.
        /// </summary>
        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // ReferenceEquals compares the instance itself, so the same instance is never
            // registered twice, while a fresh session's instance always is.
            if (rpc == null || ReferenceEquals(rpc, _registeredOn)) return;
            _registeredOn = rpc;
            Members.Clear();
            LeaderId = 0L;
            rpc.Register<string, long>(RpcInvite, OnInvite);
            rpc.Register<string>(RpcJoin, OnJoin);
            rpc.Register<ZPackage>(RpcRoster, OnRoster);
            rpc.Register(RpcLeave, OnLeaveMsg);
            rpc.Register<ZPackage>(RpcStats, OnStats);
            rpc.Register(RpcKicked, OnKicked);
            rpc.Register<long>(RpcVouch, OnVouch);
            Paladin.PalBlessings.Register(rpc);
            PersonalLoot.Register(rpc);
            BossLimits.Register(rpc);
            Fx.Register(rpc);
        }
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Callers may pass an unset LeaderId or _joining, because a zero target or a missing RPC
        /// instance makes this return without sending.
        /// </summary>
        private static void Send(long to, string method, params object[] args)
        {
            if (ZRoutedRpc.instance == null || to == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(to, method, args);
        }

        private static void Say(string text)
        {
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, text);
            // Every party notice shows in the centre of the screen and is also kept in chat with a
            // coloured tag.
            if (Chat.instance != null) Chat.instance.AddString("<color=#9fd0ff>[Party]</color> " + text);
        }

        /// <summary>Online players as id/name pairs, from the server's list.</summary>
        internal static List<KeyValuePair<long, string>> Online()
        {
            // Ids come from each entry's character UserID. When that is zero, the id remembered
            // for the name in _lastId is used, and failing that a roster member of the same name;
            // names with none of these are left out. Example: "Ana" first listed with id 42 and
            // later with id 0 still yields (42, "Ana").
            var list = new List<KeyValuePair<long, string>>();
            if (ZNet.instance == null) return list;
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
            {
                // Entries without a name are skipped and never written to _lastId.
                if (string.IsNullOrEmpty(pi.m_name)) continue;
                long id = pi.m_characterID.UserID;
                if (id != 0)
                    _lastId[pi.m_name] = id;   // remember, for when they drop out
                else if (!_lastId.TryGetValue(pi.m_name, out id) || id == 0)
                {
                    // No id in the list and none remembered: fall back to
                    // a party member of that name.
                    PartyMember pm = Members.Find(m => string.Equals(m.Name, pi.m_name,
                        StringComparison.Ordinal));
                    if (pm == null) continue;
                    id = pm.Id;
                }
                list.Add(new KeyValuePair<long, string>(id, pi.m_name));
            }
            return list;
        }

        /// <summary>Empties a roster that only has ourselves in it.</summary>
        private static void ClearIfAlone()
        {
            // Also resets LeaderId, so a leader-to-be whose invitee never joined starts again from
            // nothing.
            if (Members.Count <= 1) { Members.Clear(); LeaderId = 0L; }
        }

        private static string MyName => Player.m_localPlayer != null
            ? Player.m_localPlayer.GetPlayerName() : "";

        /// <summary>
        /// The local player and any party members within range, for a party
        /// skill to land on.
        /// </summary>
        internal static List<Player> MembersNear(Vector3 pos, float radius)
        {
            // The result holds the local player if alive and in range, plus live party members
            // found by IsMember; anyone dead is excluded.
            var raw = new List<Player>();
            Player.GetPlayersInRange(pos, radius, raw);
            Player me = Player.m_localPlayer;
            var res = new List<Player>();
            foreach (Player p in raw)
            {
                if (p == null || p.IsDead()) continue;
                if (p == me || IsMember(p)) res.Add(p);
            }
            return res;
        }

        internal static bool IsMember(Player p)
        {
            // Matches a roster entry by the player's ZDOID user id, or by name against any entry
            // other than the local one, so a member whose id doesn't match yet still counts.
            if (p == null || !InParty) return false;
            long id = p.GetZDOID().UserID;
            string name = p.GetPlayerName();
            return Members.Exists(m => m.Id == id
                || (m.Id != MyId && string.Equals(m.Name, name, StringComparison.Ordinal)));
        }

        // ------------------------------------------------------------------
        // Invites, joining, stats.
        // ------------------------------------------------------------------
        internal static void Invite(string name)
        {
            // The case-insensitive name match takes the first hit in the server list and passes on
            // the server's own spelling of the name.
            if (Player.m_localPlayer == null) return;
            if (Members.Count >= MaxSize)
            {
                Say($"Your party is full ({MaxSize}).");
                return;
            }
            foreach (var kv in Online())
                if (String.Equals(kv.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    InviteId(kv.Key, kv.Value);
                    return;
                }
            Say("No player called \"" + name + "\" is on the server.");
        }

        /// <summary>Invite a player directly (used by the party panel).</summary>
        internal static void InviteId(long id, string name)
        {
            if (id == MyId) { Say("You can't invite yourself."); return; }
            // Runs first so a leftover one-person roster doesn't count as a party when choosing
            // between recording the invite and vouching to the leader.
            ClearIfAlone();
            if (Members.Exists(m => m.Id == id)) { Say(name + " is already in your party."); return; }
            if (Members.Count >= MaxSize)
            {
                Say($"Your party is full ({MaxSize}).");
                return;
            }
            // Outside a party the inviter acts as a leader-to-be and records the invite itself, so
            // its own OnJoin will accept the reply; its roster is only created once that join
            // arrives.
            if (!InParty || IsLeader)
                _invited[id] = Time.time;
            else
            {
                // Only the leader's roster matters, so the leader has to be
                // told to accept this join.
                Send(LeaderId, RpcVouch, id);
            }
            // The second argument tells the invitee whom to send RpcJoin to: the current leader
            // when in a party, otherwise the inviter.
            Send(id, RpcInvite, MyName, InParty ? LeaderId : MyId);
            Say("Invited " + name + " to your party.");
        }

        /// <summary>
        /// Only players outside a party get the prompt, and without the confirm dialog the invite
        /// is dropped. Join stores the leader id and a 30-second window for OnRoster, then asks
        /// that leader to add us by name.
        /// </summary>
        private static void OnInvite(long sender, string fromName, long leaderId)
        {
            if (InParty)
            {
                Say(fromName + " invited you to a party, but you're already in one (/leave first).");
                return;
            }
            if (UI.ZallarexUI.Confirm == null) return;
            UI.ZallarexUI.Confirm.Show("Party invite", fromName + " invites you to join their party.", "Join",
                () => { _joining = leaderId; _joiningUntil = Time.time + 30f; Send(leaderId, RpcJoin, MyName); },
                "Decline", null);
        }

        /// <summary>
        /// The vouched id is then treated like one of the leader's own invites and expires after
        /// the same 120 seconds.
        /// </summary>
        private static void OnVouch(long sender, long id)
        {
            // Only the leader's roster matters
            if (IsLeader && Members.Exists(m => m.Id == sender))
                _invited[id] = Time.time;
        }

        /// <summary>
        /// Example: an invite recorded at t = 100 is honoured up to t = 220 and ignored after that.
        /// </summary>
        private static bool WasInvited(long id)
        {
            return _invited.TryGetValue(id, out float t) && Time.time - t <= InviteSeconds;
        }

        private static void OnJoin(long sender, string name)
        {
            // Joins from ourselves, or from anyone without a live invite, are dropped before any
            // roster change.
            if (sender == MyId || !WasInvited(sender)) return;
            // A party member who isn't the leader doesn't take joins.
            if (InParty && !IsLeader) return;
            // Local prospective leader with nobody else around
            if (Members.Count == 0)
            {
                // The leader-to-be adds itself as the first, leading entry so the roster reaches
                // two entries with this join and InParty becomes true.
                LeaderId = MyId;
                Members.Add(new PartyMember { Id = MyId, Name = MyName, Leader = true, LastHeard = Time.time });
            }
            // With only its own entry, InParty and so IsLeader are still false, so LeaderId ==
            // MyId is what lets a brand new leader through.
            if (!IsLeader && LeaderId != MyId) return;
            if (Members.Count >= MaxSize)
            {
                Say($"{name} couldn't join: the party is full.");
                return;
            }
            // The invite is spent, so joining again needs a new invite; a sender already on the
            // roster is not added twice, but the roster is still sent again.
            _invited.Remove(sender);
            if (!Members.Exists(m => m.Id == sender))
                Members.Add(new PartyMember { Id = sender, Name = name, LastHeard = Time.time });
            Say(name + " joined the party.");
            SendRoster();
        }

        /// <summary>
        /// Builds a fresh package for each recipient and skips the local player.
        /// </summary>
        private static void SendRoster()
        {
            // Personal fields (position, level, HP) ride the per-player stats
            // RPC, so the roster stays small.
            foreach (PartyMember m in Members)
                if (m.Id != MyId)
                    Send(m.Id, RpcRoster, RosterPackage());
        }

        /// <summary>
        /// Layout: leader id, entry count, then id and name per entry in roster order. OnRoster
        /// reads the same order, and the order matters because PromoteFirst picks Members[0] as the
        /// next leader.
        /// </summary>
        private static ZPackage RosterPackage()
        {
            var pkg = new ZPackage();
            pkg.Write(LeaderId);
            pkg.Write(Members.Count);
            foreach (PartyMember m in Members) { pkg.Write(m.Id); pkg.Write(m.Name ?? ""); }
            return pkg;
        }

        private static void OnRoster(long sender, ZPackage pkg)
        {
            // The roster is only believed from who we think leads us.
            if (!(InParty ? sender == LeaderId
                          : (sender == _joining && Time.time <= _joiningUntil))) return;
            // Fields are read in the order RosterPackage wrote them.
            long leader = pkg.ReadLong();
            int count = pkg.ReadInt();
            var incoming = new List<KeyValuePair<long, string>>();
            for (int i = 0; i < count; i++)
                incoming.Add(new KeyValuePair<long, string>(pkg.ReadLong(), pkg.ReadString()));
            bool was = InParty;
            // A roster of one entry or less, or one that no longer lists this client, ends the
            // party here; EmptyRoster produces the first case.
            if (count <= 1 || !incoming.Exists(kv => kv.Key == MyId))
            {
                Members.Clear();
                LeaderId = 0L;
                if (was) Say("The party has disbanded.");
                return;
            }
            // Rebuild, keeping the last received stats for anyone we already
            // know.
            var known = new Dictionary<long, PartyMember>();
            foreach (PartyMember m in Members) known[m.Id] = m;
            Members.Clear();
            foreach (KeyValuePair<long, string> kv in incoming)
            {
                PartyMember pm;
                if (!known.TryGetValue(kv.Key, out pm))
                    pm = new PartyMember { Id = kv.Key, LastHeard = Time.time };
                pm.Name = kv.Value;
                pm.Leader = kv.Key == leader;
                Members.Add(pm);
            }
            // _joining is cleared so later rosters are accepted only from LeaderId.
            LeaderId = leader;
            _joining = 0;
            if (!was) Say("You joined the party.");
        }

        /// <summary>
        /// A leader removes itself, promotes the first remaining member and sends the remaining
        /// members a roster naming the new leader; if only one is left, that roster has a single
        /// entry and their OnRoster disbands. A non-leader asks the leader to remove it. Either way
        /// the local roster is then emptied.
        /// </summary>
        internal static void Leave()
        {
            if (!InParty) { Say("You're not in a party."); return; }
            if (IsLeader)
            {
                Members.RemoveAll(m => m.Id == MyId);
                PromoteFirst();
                SendRoster();
            }
            else
            {
                Send(LeaderId, RpcLeave);
            }
            Members.Clear();
            LeaderId = 0L;
            Say("You left the party.");
        }

        internal static void Kick(string name)
        {
            if (!InParty) { Say("You're not in a party."); return; }
            if (!IsLeader) { Say("Only the party leader can remove players."); return; }
            // Case-insensitive name match that never matches the local player's own entry.
            PartyMember m = Members.Find(x => x.Id != MyId
                && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (m == null) { Say("No one called \"" + name + "\" is in your party."); return; }
            KickId(m.Id);
        }

        /// <summary>Remove a member directly (used by the party panel).</summary>
        internal static void KickId(long id)
        {
            // Only the leader can remove anyone, and never itself.
            if (!IsLeader || id == MyId) return;
            PartyMember m = Members.Find(x => x.Id == id);
            if (m == null) return;
            Members.Remove(m);
            Send(id, RpcKicked);
            Say("You removed " + m.Name + " from the party.");
            // With only the leader left, the party ends on this side too; the removed player has
            // already been told through RpcKicked.
            if (Members.Count <= 1) { Members.Clear(); LeaderId = 0L; Say("The party has disbanded."); }
            else SendRoster();
        }

        private static void OnKicked(long sender)
        {
            // Ignored unless it comes from the leader we currently follow.
            if (!InParty || sender != LeaderId) return;
            Members.Clear();
            LeaderId = 0L;
            Say("You were removed from the party.");
        }

        private static void OnLeaveMsg(long sender)
        {
            // Only the leader takes leave notices; a sender not on the roster is ignored.
            if (!IsLeader) return;
            PartyMember m = Members.Find(x => x.Id == sender);
            if (m == null) return;
            Members.Remove(m);
            Say(m.Name + " left the party.");
            if (Members.Count <= 1)
            {
                Send(sender, RpcRoster, EmptyRoster());   // tell them they're out
                Members.Clear();
                LeaderId = 0L;
                Say("The party has disbanded.");
            }
            else SendRoster();
        }

        /// <summary>
        /// Leader 0 and count 0, which makes OnRoster take its disband branch.
        /// </summary>
        private static ZPackage EmptyRoster() { var pkg = new ZPackage(); pkg.Write(0L); pkg.Write(0); return pkg; }

        /// <summary>
        /// Roster order decides the successor, and every entry's Leader flag is reset so only one
        /// is marked. Example: [A (leader), B, C] with A removed becomes [B, C] with B leading.
        /// </summary>
        private static void PromoteFirst()
        {
            if (Members.Count == 0) { LeaderId = 0; return; }
            LeaderId = Members[0].Id;
            foreach (PartyMember m in Members) m.Leader = m.Id == LeaderId;
        }

        /// <summary>Called every Update.</summary>
        internal static void Tick()
        {
            // Calling Register every frame costs only a reference check until a new RPC instance
            // appears.
            Register();

            // Outside a party the missing-member timers and minimap pins are cleared, so a later
            // party starts from nothing.
            if (!InParty || ZNet.instance == null)
            {
                if (!InParty) ClearIfAlone();
                _missingSince.Clear();
                PartyPins.Clear();
                return;
            }
            Player me = Player.m_localPlayer;
            // Every half second the local entry is refreshed from the player and the same stats
            // are sent to each other member; if the local entry is missing, an empty PartyMember
            // is sent instead.
            if (me != null && Time.time >= _nextStats)
            {
                _nextStats = Time.time + 0.5f;
                PartyMember mine = Members.Find(m => m.Id == MyId);
                if (mine != null)
                    Fill(mine, me);
                foreach (PartyMember m in Members)
                    if (m.Id != MyId) Send(m.Id, RpcStats, StatsPackage(mine ?? new PartyMember()));
            }
            PartyPins.Update();
            // The online check runs at most every two seconds.
            if (Time.time >= _nextCheck) { _nextCheck = Time.time + 2f; CheckOnline(); }
        }

        /// <summary>
        /// Fills the local player's own roster entry; class and level come from Progress, with an
        /// empty class and level 0 when no class is set.
        /// </summary>
        private static void Fill(PartyMember m, Player me)
        {
            m.Name = me.GetPlayerName();
            ZallarexClass c = Progress.Current;
            m.Class = c != null ? c.Name : ""; m.Level = c != null ? Progress.Level(c) : 0;
            m.Hp = me.GetHealth(); m.MaxHp = me.GetMaxHealth();
            m.Shield = UI.Plate.ShieldOn(me);
            m.Stamina = me.GetStamina(); m.MaxStamina = me.GetMaxStamina();
            m.Eitr = me.GetEitr(); m.MaxEitr = me.GetMaxEitr();
            m.Effects = UI.PlayerSync.EffectsOf(me);
            m.Pos = me.transform.position; m.HasPos = true;
            m.LastHeard = Time.time;
        }

        /// <summary>
        /// Field order must match the reads in OnStats, with the position written last.
        /// </summary>
        private static ZPackage StatsPackage(PartyMember s)
        {
            var pkg = new ZPackage();
            pkg.Write(s.Level); pkg.Write(s.Class ?? "");
            pkg.Write(s.Hp); pkg.Write(s.MaxHp); pkg.Write(s.Shield);
            pkg.Write(s.Stamina); pkg.Write(s.MaxStamina);
            pkg.Write(s.Eitr); pkg.Write(s.MaxEitr);
            pkg.Write(s.Effects ?? "");
            pkg.Write(s.Pos);
            return pkg;
        }

        private static void OnStats(long sender, ZPackage pkg)
        {
            // Stats from anyone not on the roster are ignored.
            PartyMember m = Members.Find(x => x.Id == sender);
            if (m == null) return;
            m.Level = pkg.ReadInt(); m.Class = pkg.ReadString();
            m.Hp = pkg.ReadSingle(); m.MaxHp = pkg.ReadSingle(); m.Shield = pkg.ReadSingle();
            m.Stamina = pkg.ReadSingle(); m.MaxStamina = pkg.ReadSingle();
            m.Eitr = pkg.ReadSingle(); m.MaxEitr = pkg.ReadSingle();
            m.Effects = pkg.ReadString();
            // Positions may come from members still running the old build.
            try { m.Pos = pkg.ReadVector3(); m.HasPos = true; }
            catch { m.HasPos = false; }
            // Refreshing LastHeard keeps this member's minimap pin alive; PartyPins hides members
            // not heard from for 10 seconds.
            m.LastHeard = Time.time;
        }

        private static float _nextStats;
        private static float _nextCheck;

        private static void CheckOnline()
        {
            var online = new HashSet<long>();
            foreach (KeyValuePair<long, string> kv in Online()) online.Add(kv.Key);
            if (online.Count == 0) return;   // not enough data to judge anyone
            online.Add(MyId);                // we're always around
            var confirmed = new HashSet<long>();
            // Listed members are confirmed and their timer cleared; an unlisted member gets a
            // timer and stays confirmed for 20 seconds. Example: first missed at t = 50, still
            // kept at t = 68, dropped at the first check at or after t = 70.
            foreach (PartyMember m in Members)
            {
                if (online.Contains(m.Id)) { _missingSince.Remove(m.Id); confirmed.Add(m.Id); continue; }
                float start;
                if (!_missingSince.TryGetValue(m.Id, out start)) _missingSince[m.Id] = start = Time.time;
                if (Time.time - start < GoneSeconds) confirmed.Add(m.Id);
            }
            // A party whose leader is gone has nobody to decide anything: the
            // next member in roster order takes over.
            if (!confirmed.Contains(LeaderId))
            {
                Members.RemoveAll(m => !confirmed.Contains(m.Id));
                PromoteFirst();
                if (Members.Count <= 1) { Members.Clear(); LeaderId = 0; Say("The party has disbanded."); }
                else if (LeaderId == MyId) { Say("You're now the party leader."); SendRoster(); }
                return;
            }
            // While the leader is present, only the leader prunes members and resends the roster;
            // the others wait to receive it.
            if (!IsLeader) return;
            int before = Members.Count;
            foreach (PartyMember m in Members.FindAll(x => !confirmed.Contains(x.Id)))
                Say(m.Name + " left the party (logged off).");
            Members.RemoveAll(m => !confirmed.Contains(m.Id));
            // Nothing was dropped, so no roster is sent.
            if (Members.Count == before) return;
            if (Members.Count <= 1) { Members.Clear(); LeaderId = 0; Say("The party has disbanded."); }
            else SendRoster();
        }

        /// <summary>Forgets all party state (the network session is gone).</summary>
        internal static void Reset()
        {
            Members.Clear();
            LeaderId = 0;
            // Clearing this makes the next Tick register the handlers on the new session's RPC
            // instance.
            _registeredOn = null;
            _invited.Clear();
            _joining = 0;
            _missingSince.Clear(); _lastId.Clear();
            PartyPins.Clear();
        }
    }

    /// <summary>
    /// Minimap pins showing each party member's last known position. A pin
    /// goes once a member stops being heard or shares their position publicly.
    /// </summary>
    internal static class PartyPins
    {
        /// <summary>
        /// Pins keyed by member id, so each member has at most one pin.
        /// </summary>
        private static readonly Dictionary<long, Minimap.PinData> _pins =
            new Dictionary<long, Minimap.PinData>();

        internal static void Update()
        {
            Minimap map = Minimap.instance;
            // Without a minimap the pins are forgotten rather than removed.
            if (map == null) { _pins.Clear(); return; }
            var seen = new HashSet<long>();
            HashSet<long> pub = PublicIds();
            foreach (PartyMember m in Party.Members)
            {
                // The local player, members with no position, members not heard from for over 10
                // seconds, and members listed as showing their own position get no pin.
                if (m.Id == Party.MyId || !m.HasPos) continue;
                if (Time.time - m.LastHeard > 10f) continue;
                if (pub.Contains(m.Id)) continue;   // vanilla follows them already
                seen.Add(m.Id);
                Minimap.PinData pin;
                // A pin is created once and then moved and renamed in place; if creation fails,
                // the member is skipped this frame and tried again on the next.
                if (!_pins.TryGetValue(m.Id, out pin) || pin == null)
                {
                    pin = Add(map, m.Pos, m.Name);
                    if (pin == null) continue;
                    _pins[m.Id] = pin;
                }
                pin.m_pos = m.Pos;
                pin.m_name = m.Name;
            }
            // Iterates over a copy of the keys so entries can be removed; every pin not refreshed
            // this frame is taken off the map.
            foreach (long id in new List<long>(_pins.Keys))
                if (!seen.Contains(id))
                {
                    try { if (_pins[id] != null) map.RemovePin(_pins[id]); } catch { }
                    _pins.Remove(id);
                }
        }

        /// <summary>IDs broadcasting their own map position right now.</summary>
        private static HashSet<long> PublicIds()
        {
            // Any exception while reading the player list leaves the set empty, so no member is
            // skipped for showing a public position.
            var ids = new HashSet<long>();
            try
            {
                if (ZNet.instance != null)
                    foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                        if (pi.m_publicPosition) ids.Add(pi.m_characterID.UserID);
            }
            catch { }
            return ids;
        }

        private static MethodInfo _addPin;

        /// <summary>Adds a pin (type 10), filling optional args with defaults.</summary>
        private static Minimap.PinData Add(Minimap map, Vector3 pos, string name)
        {
            // Uses reflection to find the first public AddPin overload with at least five
            // parameters whose first is a Vector3, and caches it in _addPin; if none exists, no
            // pins are made.
            try
            {
                if (_addPin == null)
                    foreach (MethodInfo m in typeof(Minimap).GetMethods())
                        if (m.Name == "AddPin" && m.GetParameters().Length >= 5
                            && m.GetParameters()[0].ParameterType == typeof(Vector3))
                        { _addPin = m; break; }
                if (_addPin == null) return null;
                ParameterInfo[] pars = _addPin.GetParameters();
                var argv = new object[pars.Length];
                argv[0] = pos;
                argv[1] = (Minimap.PinType)10;
                argv[2] = name;
                argv[3] = false;                 // save
                argv[4] = false;                 // checked
                // Parameters after the fifth get their declared default, or else zero for value
                // types and null for reference types. Any failure returns null.
                for (int i = 5; i < pars.Length; i++)
                    argv[i] = pars[i].HasDefaultValue && pars[i].DefaultValue != null
                        ? pars[i].DefaultValue
                        : (pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null);
                return _addPin.Invoke(map, argv) as Minimap.PinData;
            }
            catch { return null; }
        }

        /// <summary>Removes every pin.</summary>
        internal static void Clear()
        {
            // Pins are removed from the map only when it still exists, but the dictionary is
            // emptied either way.
            if (_pins.Count == 0) return;
            Minimap map = Minimap.instance;
            foreach (Minimap.PinData pin in _pins.Values)
                try { if (map != null && pin != null) map.RemovePin(pin); } catch { }
            _pins.Clear();
        }
    }

    /// <summary>Wipes party state when the network session ends.</summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class PartyResetPatch
    {
        /// <summary>
        /// Runs after ZNet.OnDestroy; exceptions are swallowed so the teardown continues.
        /// </summary>
        private static void Postfix() { try { Party.Reset(); } catch { } }
    }

    /// <summary>
    /// Personal loot: when a boss or Elite dies, every player who hit it
    /// (as seen on this client) or was within range gets their own drop,
    /// and optionally so do their party members. The credit goes out to
    /// everyone and each client drops its own pack.
    /// </summary>
    internal static class PersonalLoot
    {
        private const string RpcCredit = "ZallaRex_LootCredit";

        /// <summary>
        /// These stay null until Bind runs; On and OnCredit fall back to defaults while they are
        /// null.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<bool> PartyLoot;
        internal static BepInEx.Configuration.ConfigEntry<float> Range;
        internal static BepInEx.Configuration.ConfigEntry<float> PartyRange;

        private static float _nextPrune;

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg, string section)
        {
            Enabled = cfg.Bind(section, "Personal loot", true,
                "Bosses and Elites drop gear for each player who hit them or was close when they died "
                + "(and their party, with \"Party loot\"): everyone gets their own pieces, rolled for them, "
                + "that only they can see and pick up. Picked up, it's ordinary gear that can be dropped or "
                + "traded. Off: one shared drop. Normal monsters always drop one shared piece.");
            Range = cfg.Bind(section, "Personal loot range (m)", 50f,
                "Players this close to a boss or Elite when it dies get their own drops, even if they never hit it.");
            PartyLoot = cfg.Bind(section, "Party loot", true,
                "Everyone in a party with a player who earns a boss's or Elite's loot gets their own drops too "
                + "(a healer standing back, say). They appear where the monster died.");
            // OnCredit applies this only when it is above zero, so 0 lets party members anywhere
            // get their drop.
            PartyRange = cfg.Bind(section, "Party loot range (m)", 150f,
                "Party members this far from the monster or closer get their party's loot. 0 = anywhere on the server.");
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcCredit, OnCredit);
        }

        /// <summary>
        /// Treated as on until Bind has run.
        /// </summary>
        internal static bool On => Enabled == null || Enabled.Value;

        /// <summary>Records who's hitting a boss or an Elite on this client.</summary>
        internal static void NoteHit(Character c, HitData hit)
        {
            // Only non-player bosses and Elites hit by a player with a non-zero player id are
            // recorded, one set of player ids per character.
            if (c == null || hit == null || hit.m_attacker.IsNone() || c.IsPlayer()) return;
            if (!c.IsBoss() && !Affixes.IsElite(c)) return;
            Player a = hit.GetAttacker() as Player;
            if (a == null) return;
            long id = a.GetPlayerID();
            if (id == 0) return;
            HashSet<long> ids;
            if (!_hitBy.TryGetValue(c, out ids)) _hitBy[c] = ids = new HashSet<long>();
            ids.Add(id);
            // Pruning is driven by hits and runs at most once every 60 seconds.
            if (Time.time >= _nextPrune) Prune();
        }

        private static readonly Dictionary<Character, HashSet<long>> _hitBy =
            new Dictionary<Character, HashSet<long>>();

        private static void Prune()
        {
            _nextPrune = Time.time + 60f;
            var gone = new List<Character>();
            // Unity's == reports destroyed objects as null, so records for characters that are
            // gone are removed.
            foreach (Character c in _hitBy.Keys) if (c == null) gone.Add(c);
            foreach (Character c in gone) _hitBy.Remove(c);
        }

        /// <summary>The players who earn loot from this kill (local; hits we saw + those nearby).</summary>
        internal static List<Player> Eligible(Character c)
        {
            // Hitters must be alive and among this client's players; players within Range are
            // added after them. The hit record is removed, so a second call for the same kill
            // finds only the nearby players.
            var list = new List<Player>();
            if (c == null) return list;
            HashSet<long> ids;
            if (_hitBy.TryGetValue(c, out ids))
            {
                foreach (Player p in Player.GetAllPlayers())
                    if (p != null && !p.IsDead() && ids.Contains(p.GetPlayerID()) && !list.Contains(p)) list.Add(p);
                _hitBy.Remove(c);
            }
            var nearby = new List<Player>();
            // Negative Range values are clamped to 0, and 50 m is used before Bind.
            Player.GetPlayersInRange(c.transform.position, Mathf.Max(0f, Range?.Value ?? 50f), nearby);
            foreach (Player p in nearby)
                if (p != null && !list.Contains(p)) list.Add(p);
            list.RemoveAll(p => p.GetPlayerID() == 0);
            return list;
        }

        /// <summary>Sends the kill's loot credit to everyone, naming the eligible players. Returns true if it did.</summary>
        internal static bool Credit(Character c, int kind, int tier, int ilvl)
        {
            // Returns false, sending nothing, when there is no RPC instance or no eligible player.
            if (c == null || ZRoutedRpc.instance == null) return false;
            List<Player> eligible = Eligible(c);   // also pops the hit record
            if (eligible.Count == 0) return false;
            // Layout: death position, kind, tier, item level, count, then a user id and a player
            // id per player; OnCredit reads it back in that order.
            var pkg = new ZPackage();
            pkg.Write(c.GetCenterPoint());
            pkg.Write(kind);
            pkg.Write(tier);
            pkg.Write(ilvl);
            pkg.Write(eligible.Count);
            foreach (Player p in eligible)
            {
                pkg.Write(p.GetZDOID().UserID);
                pkg.Write(p.GetPlayerID());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcCredit, pkg);
            return true;
        }

        private static void OnCredit(long sender, ZPackage pkg)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || !ZallarexLoot.On) return;
                Vector3 pos = pkg.ReadVector3();
                int kind = pkg.ReadInt(), tier = pkg.ReadInt(), ilvl = pkg.ReadInt();
                int n = pkg.ReadInt();
                // A player is matched by either id, so a match on one of them alone is enough.
                long myUserId = Party.MyId, myPlayerId = me.GetPlayerID();
                bool mine = false; bool party = false;
                for (int i = 0; i < n; i++)
                {
                    long userId = pkg.ReadLong();
                    // ReadLong runs first in the condition on every pass, keeping the package
                    // position in step with the pairs whatever the result.
                    if (pkg.ReadLong() == myPlayerId || userId == myUserId) mine = true;
                    else if (Party.InParty && Party.Members.Exists(m => m.Id == userId)) party = true;
                }
                // Without a credit of its own, the client drops loot only when a party member was
                // credited, party loot is on, and it is within PartyRange of the kill. Example:
                // with 150 m and the player 200 m away, nothing drops.
                if (!mine)
                {
                    // not earned ourselves: only through the party, if party
                    // loot is on and we're in range
                    if (!party || PartyLoot == null || !PartyLoot.Value) return;
                    float r = PartyRange?.Value ?? 0f;
                    if (r > 0f && Vector3.Distance(me.transform.position, pos) > r) return;
                }
                // Each client drops its own pack at the death position, for the local player only.
                ZallarexLoot.DropPersonal(kind, tier, ilvl, pos, me);
            }
            catch (Exception e) { Plugin.Log.LogWarning("ZallaRex loot: personal loot: " + e.Message); }
        }

        /// <summary>Tags freshly spawned own-loot with its owner so other co-op players can't pick it up.</summary>
        internal static void Tag(ItemDrop d, Player p)
        {
            // Stores the owner's player id on the drop's ZDO under KFor so every client can read
            // it.
            if (d == null || p == null) return;
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(KFor, p.GetPlayerID());
        }

        /// <summary>True when the loot belongs to someone else.</summary>
        internal static bool HiddenHere(ItemDrop d)
        {
            if (d == null) return false;
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            // Untagged drops (owner 0) are visible to everyone; when there is no local player,
            // tagged drops count as hidden.
            long owner = nv.GetZDO().GetLong(KFor, 0L);
            if (owner == 0L) return false;
            Player me = Player.m_localPlayer;
            return me == null || me.GetPlayerID() != owner;
        }

        /// <summary>
        /// Tag and HiddenHere share this key; if it changes, drops tagged under the old key read as
        /// untagged.
        /// </summary>
        internal const string KFor = "zallarex_for";
    }
}
