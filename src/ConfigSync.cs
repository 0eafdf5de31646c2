using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Makes sure people in a group use the same settings: when someone joins a game you're hosting, your ZallaRex settings are pushed to
    // them; when you join someone else's, your settings are filled in from theirs, and turn back into your own settings when you leave.
    // Settings that only describe how things look (hotbar, key binds, class colours, level-up messages, ground glow) are left alone.
    internal static class ConfigSync
    {
        private const string Rpc = "ZallaRex_ConfigSync";
        /// <summary>
        /// Both sides must agree on this number. It must change whenever Pack's layout changes.
        /// </summary>
        private const int Version = 1;
        private const string VersionRpc = "ZallaRex_Version";
        /// <summary>
        /// Compared as an exact string. Any difference counts as a different version.
        /// </summary>
        private const string ModVersion = "0.1.37";

        // Sections of the main ZallaRex config that are not shared (they only describe how things look).
        private static readonly HashSet<string> LocalSections = new HashSet<string> {
            "0 - General", "3 - Hotbar", "3 - Hotbar position", "4 - Keybinds", "5 - Class colours"
        };
        private static readonly HashSet<string> LocalKeys = new HashSet<string> { "Level up messages",
            "Raise intensity key", "Lower intensity key", "Ground glow", "Ground glow brightness",
            "Ground glow size", "Ground glow light" };

        // Keys that are always shared, even when their section is local.
        private static readonly HashSet<string> SyncedKeys = new HashSet<string> { "Seconds between charges",
            "Global cooldown (seconds)", "Nameplate range in mist" };

        /// <summary>
        /// The key is the entry and the value is your serialized value. Non-empty means host values
        /// are in effect.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, string> _own = new Dictionary<ConfigEntryBase, string>();   // remember your values

        // The ZallaRex version the host reported while connecting (null until it does).
        private static string _serverVersion;
        /// <summary>
        /// Also true when the host's Monsters.txt arrived but none of its config entries matched
        /// yours.
        /// </summary>
        internal static bool UsingHostSettings => _own.Count > 0 || MonsterInfo.ServerText != null;

        // The ZallaRex config files the host sends to joining players.
        private static IEnumerable<KeyValuePair<string, ConfigFile>> Files()
        {
            if (ZallarexConfig.Main != null) yield return new KeyValuePair<string, ConfigFile>("main", ZallarexConfig.Main);
            if (ZallarexConfig.Warrior != null) yield return new KeyValuePair<string, ConfigFile>("warrior", ZallarexConfig.Warrior);
            if (ZallarexConfig.Mage != null) yield return new KeyValuePair<string, ConfigFile>("mage", ZallarexConfig.Mage);
            if (ZallaRex.Paladin.PalConfig.File != null) yield return new KeyValuePair<string, ConfigFile>("paladin", ZallaRex.Paladin.PalConfig.File);
        }

        // Is this entry shared with everyone?
        private static bool Synced(string fileId, ConfigDefinition d)
        {
            // Every entry in the class files is shared. Only the main file has local entries.
            if (fileId != "main") return true;
            // SyncedKeys win over LocalSections and LocalKeys.
            if (SyncedKeys.Contains(d.Key)) return true;
            return !LocalSections.Contains(d.Section) && !LocalKeys.Contains(d.Key);
        }

        // Connection-flow hooks: RPC registration, version check and rejection, sending settings,
        // swapping your settings back on leaving, and keeping the host's values out of your own files.
        internal static void Patch(Harmony h)
        {
            Hook(typeof(ZNet), "OnNewConnection", null, nameof(OnNewConnection));  // register the RPCs; a joining client sends its ZallaRex version
            Hook(typeof(ZNet), "RPC_PeerInfo", nameof(CheckVersion), nameof(OnPeerInfo));  // the host turns away players with a different ZallaRex version (if required), then sends its settings
            Hook(typeof(FejdStartup), "ShowConnectError", null, nameof(ExplainVersionError));  // and explain the disconnect
            Hook(typeof(ZNet), "OnDestroy", null, nameof(OnLeave));  // swap your own settings back when you leave
            Hook(typeof(ConfigFile), "Save", nameof(SavePrefix), nameof(SavePostfix));  // never save the host's settings into your own config files

            // A hook that can't be found or patched only logs a warning. The remaining hooks are
            // still installed.
            void Hook(Type t, string method, string prefix = null, string postfix = null, Type[] args = null)
            {
                try
                {
                    MethodInfo target = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (target == null)
                    {
                        Plugin.Log.LogWarning($"Settings sync: {t.Name}.{method} not found");
                        return;
                    }
                    h.Patch(target,
                        prefix != null ? new HarmonyMethod(typeof(ConfigSync), prefix) : null,
                        postfix != null ? new HarmonyMethod(typeof(ConfigSync), postfix) : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Settings sync ({t.Name}.{method}): {e.Message}"); }
            }
        }

        // The ZallaRex version a client sends the host while connecting. (Local.)
        private static readonly Dictionary<ZRpc, string> _peerVersions = new Dictionary<ZRpc, string>();
        // Connections the host is turning away for having a different ZallaRex version - matched up in RPC_PeerInfo. (Local.)
        private static readonly HashSet<ZRpc> _rejected = new HashSet<ZRpc>();
        private static readonly MethodInfo GetPeerByRpc = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });

        // A version message: on the host, remember the client's ZallaRex version and answer with ours;
        // on a client, record the host's version (explained at the main menu if the connection fails).
        private static void OnVersion(ZRpc rpc, string version)
        {
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // A null version is stored as "" so the entry still exists. It never equals
                    // ModVersion, so that player counts as having a different version.
                    _peerVersions[rpc] = version ?? "";
                    rpc.Invoke(VersionRpc, new object[] { ModVersion });
                }
                else
                {
                    _serverVersion = version;
                    if (version != ModVersion)
                        Plugin.Log.LogWarning($"Version check: the server has Legacy of the Einherjar {version}, you have {ModVersion}.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Version check: {e.Message}"); }
        }

        // While connecting: if the host requires the same ZallaRex version and the player's differs (or they have none), they're turned away.
        private static bool CheckVersion(ZNet __instance, object __0)
        {
            try
            {
                if (!__instance.IsServer() || !(__0 is ZRpc rpc)) return true;
                // Removed as soon as it is read so the dictionary does not grow per connection. A
                // null version means the client sent no version message before its peer info.
                _peerVersions.TryGetValue(rpc, out string theirVersion);
                _peerVersions.Remove(rpc);
                // If the RequireSameVersion entry is missing or off, every version is let in.
                if (theirVersion == ModVersion || ZallarexConfig.RequireSameVersion == null || !ZallarexConfig.RequireSameVersion.Value) return true;
                string who = "a player";
                try { who = rpc.GetSocket()?.GetHostName() ?? who; }
                catch { }
                Plugin.Log.LogWarning(theirVersion == null
                    ? $"Version check: turned away {who}, who doesn't have Legacy of the Einherjar {ModVersion} (no ZallaRex, or a version older than 0.1.27)."
                    : $"Version check: turned away {who}, who has Legacy of the Einherjar {theirVersion} (this server has {ModVersion}).");
                _rejected.Add(rpc);
                rpc.Invoke("Error", new object[] { 3 });  // ConnectionStatus.ErrorVersion
                // Returning false skips the original RPC_PeerInfo, but Harmony still runs the
                // OnPeerInfo postfix. _rejected is how that postfix knows not to send settings.
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Version check: {e.Message}"); return true; }
        }
        // On the joining client, explain (on the main menu) why the host turned them away for having a different ZallaRex version.
        private static void ExplainVersionError(FejdStartup __instance)
        {
            try
            {
                // Null means the host never answered the version message, so there is nothing to
                // explain.
                if (_serverVersion == null || _serverVersion == ModVersion) return;
                var text = HarmonyLib.Traverse.Create(__instance).Field("m_connectionFailedError").Property("text");
                string current = text.GetValue<string>() ?? "";
                // ShowConnectError can run more than once for the same failure, so the note is
                // added only once.
                if (current.Contains("Legacy of the Einherjar")) return;
                text.SetValue(current + "\n\nThis server uses Legacy of the Einherjar " + _serverVersion + ". You have " + ModVersion + ".");
            }
            catch { }
        }

        // A new connection: register the settings and version RPCs; a client also sends its ZallaRex version to the host.
        private static void OnNewConnection(ZNetPeer peer)
        {
            try
            {
                if (peer?.m_rpc == null) return;
                peer.m_rpc.Register<ZPackage>(Rpc, Receive);
                peer.m_rpc.Register<string>(VersionRpc, OnVersion);
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    // Cleared on every new connection so an earlier host's version is never used
                    // to explain this connection's failure.
                    _serverVersion = null;
                    peer.m_rpc.Invoke(VersionRpc, new object[] { ModVersion });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Settings sync: {e.Message}"); }
        }

        // On the host: right after a player's version is checked, send them the host's settings.
        private static void OnPeerInfo(ZNet __instance, object __0)
        {
            try
            {
                if (!__instance.IsServer() || !(__0 is ZRpc rpc)) return;
                // Remove both tests and clears the mark, so a reused connection object is not
                // skipped later.
                if (_rejected.Remove(rpc)) return;  // (turned away for having a different version - they never get settings)
                // GetPeerByRpc is null if ZNet has no such method, and then nothing is sent.
                var peer = GetPeerByRpc?.Invoke(__instance, new object[] { rpc }) as ZNetPeer;
                if (peer == null) return;
                rpc.Invoke(Rpc, new object[] { Pack() });
                Plugin.Log.LogInfo($"Settings sync: sent ZallaRex settings to {peer.m_playerName}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Settings sync (send): {e.Message}"); }
        }

        // The shared config entries + Monsters.txt + Loot.txt, packed into one message.
        private static ZPackage Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(Version);
            // Entries are gathered first because their count has to be written before them.
            var entries = new List<string[]>();  // file id, section, key, value
            foreach (var pair in Files())
                foreach (ConfigDefinition d in pair.Value.Keys)
                    if (Synced(pair.Key, d))
                        entries.Add(new[] { pair.Key, d.Section, d.Key, pair.Value[d].GetSerializedValue() });
            pkg.Write(entries.Count);
            foreach (var e in entries) { pkg.Write(e[0]); pkg.Write(e[1]); pkg.Write(e[2]); pkg.Write(e[3]); }
            pkg.Write(MonsterInfo.OwnText());
            pkg.Write(LootList.OwnText());
            return pkg;
        }

        // On a joining client: apply the host's ZallaRex settings, Monsters.txt and Loot.txt.
        private static void Receive(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // The host also registers this RPC and must never overwrite its own settings.
                if (ZNet.instance != null && ZNet.instance.IsServer()) return;

                // The layout after this number depends on it. On a mismatch nothing else is read
                // and your own settings stay.
                if (pkg.ReadInt() != Version)
                {
                    Plugin.Log.LogWarning("Settings sync: the host has a different ZallaRex version; using your own settings.");
                    return;
                }

                var files = new Dictionary<string, ConfigFile>();
                foreach (var pair in Files()) files[pair.Key] = pair.Value;
                int count = pkg.ReadInt();
                int setNow = 0;
                for (int i = 0; i < count; i++)
                {
                    string fileId = pkg.ReadString(), section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                    // Entries this side doesn't have (unknown file, section or key) are skipped
                    // and not counted in setNow.
                    if (!files.TryGetValue(fileId, out ConfigFile file)) continue;
                    var def = new ConfigDefinition(section, key);
                    if (!file.ContainsKey(def)) continue;
                    ConfigEntryBase entry = file[def];
                    bool savingWas = file.SaveOnConfigSet;
                    // Without this, setting the entry would save the host's value into your file.
                    // The finally block turns auto-save back on even if the value fails to parse.
                    file.SaveOnConfigSet = false;  // don't write the host's values into your own config file
                    try
                    {
                        // Only the first value received for an entry is remembered. If a second
                        // settings message arrives in the same game, leaving still restores your
                        // own value, not the first host value.
                        if (!_own.ContainsKey(entry)) _own[entry] = entry.GetSerializedValue();  // remember yours
                        entry.SetSerializedValue(value);
                        setNow++;
                    }
                    finally { file.SaveOnConfigSet = savingWas; }
                }
                MonsterInfo.ServerText = pkg.ReadString();
                MonsterInfo.Load();
                // Loot.txt is read only if bytes remain, so a message that ends after Monsters.txt
                // is still applied.
                if (pkg.GetPos() < pkg.Size())
                {
                    LootList.ServerText = pkg.ReadString();
                    LootList.Reload();
                }
                Plugin.Log.LogInfo(string.Format("Settings sync: using the host's ZallaRex settings ({0} values, its Monsters.txt and Loot.txt).", setNow));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Settings sync (receive): {e.Message}"); }
        }

        // Back to your own settings when you leave a game.
        private static void OnLeave()
        {
            try
            {
                // Nothing was received from a host, so there is nothing to undo.
                if (_own.Count == 0 && MonsterInfo.ServerText == null && LootList.ServerText == null) return;  // nothing here that wasn't yours
                foreach (var pair in _own)
                {
                    // The entry's own file is used, so restoring doesn't depend on which files
                    // Files() returns now.
                    ConfigFile file = pair.Key.ConfigFile;
                    bool saveWas = file.SaveOnConfigSet;
                    file.SaveOnConfigSet = false;
                    try { pair.Key.SetSerializedValue(pair.Value); }
                    finally { file.SaveOnConfigSet = saveWas; }
                }
                _own.Clear();
                MonsterInfo.ServerText = null;
                MonsterInfo.Load();
                if (LootList.ServerText != null) { LootList.ServerText = null; LootList.Reload(); }
                Plugin.Log.LogInfo("Settings sync: back to your own ZallaRex settings.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Settings sync (leave): {e.Message}"); }
        }

        // While the host's settings are in effect, a save writes your own values to the file and puts the host's back afterwards.
        private sealed class SaveState
        {
            public bool AutoSave;
            public readonly Dictionary<ConfigEntryBase, string> Host = new Dictionary<ConfigEntryBase, string>();
        }
        private static void SavePrefix(ConfigFile __instance, out SaveState __state)
        {
            __state = null;
            if (_own.Count == 0) return;   // no host settings in effect
            foreach (var pair in _own)
            {
                if (pair.Key.ConfigFile != __instance) continue;
                // SaveOnConfigSet is turned off before any value is swapped, because each
                // SetSerializedValue here would otherwise trigger another Save and re-enter this
                // prefix. __state stays null for a file holding no host values, so the postfix
                // leaves that file alone.
                if (__state == null) { __state = new SaveState { AutoSave = __instance.SaveOnConfigSet }; __instance.SaveOnConfigSet = false; }
                __state.Host[pair.Key] = pair.Key.GetSerializedValue();   // host values just for the write
                pair.Key.SetSerializedValue(pair.Value);                  // your values go to the file
            }
        }
        static void SavePostfix(ConfigFile __instance, SaveState __state)
        {
            if (__state == null) return;
            // Auto-save is still off here, so putting the host's values back does not write them.
            // It is turned back on only after the last value.
            foreach (var pair in __state.Host) pair.Key.SetSerializedValue(pair.Value);  // host values are in effect again
            __instance.SaveOnConfigSet = __state.AutoSave;
        }
    }
}
