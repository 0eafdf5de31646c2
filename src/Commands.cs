/*
 * Adds the mod's console commands the first time the game's terminal initialises, through a
 * Harmony postfix on Terminal.InitTerminal. Each command is built with new Terminal.ConsoleCommand
 * and the object is not stored. Its lambda parses the typed words and hands the work to other mod
 * classes such as Party, Progress, the UI pickers and the testing helpers. Commands flagged
 * isCheat or isSecret pass those flags on to the game's terminal. GiveCommand is the one larger
 * handler kept outside Postfix; it fills the inventory stack by stack and reports how much fit.
 */
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Console and chat commands for Legacy of the Einherjar: party commands plus testing commands.</summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Commands
    {
        /// <summary>
        /// Static, so it outlives any single terminal; once set, later InitTerminal calls skip
        /// registration and no command is added a second time.
        /// </summary>
        private static bool _done;

        private static void Postfix()
        {
            if (_done) return;
            _done = true;

            // Upper-case spelling of the class menu command; the lower-case spelling registered
            // further down as secret opens the same menu.
            new Terminal.ConsoleCommand("ZALLAREX_class_choice", "Opens the Legacy of the Einherjar class menu",
                args => UI.ZallarexUI.OpenClassChoice());

            // One handler shared by inv and invite, so both commands parse and behave the same.
            Terminal.ConsoleEvent invite = args =>
            {
                // Args[0] is the command word, so everything after it is joined back with spaces
                // to allow names with spaces, e.g. "inv Some Player" gives "Some Player"; a bare
                // "inv" gives an empty string.
                string name = args.Args.Length > 1 ? string.Join(" ", args.Args, 1, args.Args.Length - 1).Trim() : "";
                // No name opens the picker of everyone on the server instead of inviting.
                if (name.Length == 0) UI.PartyPicker.Open();
                else Party.Invite(name);
            };
            new Terminal.ConsoleCommand("inv", "[player name] - invite a player to your party (no name: pick from everyone on the server)", invite);
            new Terminal.ConsoleCommand("invite", "[player name] - invite a player to your party (same as /inv)", invite);
            new Terminal.ConsoleCommand("leave", "- leave your party", args => Party.Leave());
            new Terminal.ConsoleCommand("kick", "[player name] - party leader: remove a player from your party (no name: pick from the party)", args =>
            {
                // Same parsing as invite; an empty name opens the picker limited to party members
                // rather than kicking anyone.
                string name = args.Args.Length > 1 ? string.Join(" ", args.Args, 1, args.Args.Length - 1).Trim() : "";
                if (name.Length == 0) UI.PartyPicker.OpenKick();
                else Party.Kick(name);
            });

            new Terminal.ConsoleCommand("zallarex_class_choice", "Opens the Legacy of the Einherjar class menu",
                args => UI.ZallarexUI.OpenClassChoice(), isSecret: true);

            new Terminal.ConsoleCommand("zallarex_setlevel", "<level> - set your current class level (talents reset if you go down)", args =>
            {
                // The level belongs to the current class, so nothing can be set until one is
                // chosen.
                if (Progress.Current == null) { args.Context.AddString("Pick a class first (ZALLAREX_class_choice)."); return; }
                // A missing or non-integer level prints the usage line and changes nothing.
                if (args.Args.Length < 2 || !int.TryParse(args.Args[1], out int lvl)) { args.Context.AddString("Usage: zallarex_setlevel <level>"); return; }
                Progress.SetLevel(Progress.Current, lvl);
                args.Context.AddString($"{Progress.Current.Name} is now level {Progress.Level()}.");
            }, isCheat: true);
            new Terminal.ConsoleCommand("zallarex_addxp", "<amount> - add class EXP (decimals like 2.5 work)", args =>
            {
                // Parsed with the invariant culture so "2.5" reads as two and a half even where
                // the local decimal mark is a comma.
                if (args.Args.Length < 2 || !double.TryParse(args.Args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double xp))
                { args.Context.AddString("Usage: zallarex_addxp <amount> (decimals like 2.5 work)"); return; }
                Progress.AddXpExact(xp);
                // Reports the level after the XP is added, with the exact XP shown to at most one
                // decimal.
                args.Context.AddString($"Level {Progress.Level()}, {Progress.XpExact(Progress.Current):0.#} EXP.");
            }, isCheat: true);
            new Terminal.ConsoleCommand("zallarex_resetraven", "- Hugin tells you about the enchanting table and the Galdr table again (only those two)", args =>
                args.Context.AddString(Enchanting.ResetRaven()));
            // Only an exact lower-case "drop" as the first argument moves floating gems; any other
            // word only reports.
            new Terminal.ConsoleCommand("zallarex_gemcheck", "[drop] - report what every ZallaRex gem within 40 m is doing (floating gems); \"drop\" moves floating ones to the ground", args =>
                args.Context.AddString(GemSettle.Report(args.Length > 1 && args[1] == "drop")));
            new Terminal.ConsoleCommand("zallarex_uiprobe", "[seconds] - log every UI element under the mouse for a while (default 15 s), to find what blocks clicks", args =>
            {
                // A missing or unparseable duration falls back to 15 seconds; the number uses
                // invariant-culture parsing.
                float seconds = args.Length > 1 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 15f;
                UI.UiProbe.Start(seconds);
                args.Context?.AddString($"Logging UI under the mouse for {seconds:0} s (LogOutput.log, lines start \"UI under mouse\").");
            }, isSecret: true);
            new Terminal.ConsoleCommand("zallarex_resetcooldowns", "- make all your abilities ready", args =>
            {
                // Silently does nothing when no class is chosen; every skill of the current class
                // has its cooldown cleared.
                if (Progress.Current != null) foreach (var s in Progress.Current.Skills) s.ResetCooldown();
            }, isCheat: true);
            new Terminal.ConsoleCommand("zallarex_resetskills", "- set every skill (vanilla and ZallaRex) back to 0", args =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                int n = 0;
                // Zeroes both the level and the accumulator (progress toward the next level) so no
                // partial progress survives; null entries are skipped and not counted.
                foreach (var s in player.GetSkills().GetSkillList())
                    if (s != null) { s.m_level = 0f; s.m_accumulator = 0f; n++; }
                args.Context.AddString($"{n} skills reset to 0.");
            }, isCheat: true);
            new Terminal.ConsoleCommand("zallarex_setskill", "<skill name> <level> - set one skill's level (e.g. zallarex_setskill animal handling 50)", args =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                // The last word is the level, so at least three words are needed and the skill
                // name may span several words in between.
                if (args.Args.Length < 3 || !float.TryParse(args.Args[args.Args.Length - 1], out float level))
                { args.Context.AddString("Usage: zallarex_setskill <skill name> <level>"); return; }
                // Joins the words between the command and the level with no separator and
                // lowercases them, e.g. "zallarex_setskill animal handling 50" gives
                // "animalhandling".
                string want = string.Join("", args.Args, 1, args.Args.Length - 2).Replace(" ", "").ToLowerInvariant();
                foreach (var s in player.GetSkills().GetSkillList())
                {
                    if (s?.m_info == null) continue;
                    var type = s.m_info.m_skill;
                    // A skill matches on either its display name or its enum name, both compared
                    // without spaces and in lower case.
                    if (ZallarexSkills.NameOf(type).Replace(" ", "").ToLowerInvariant() != want && type.ToString().ToLowerInvariant() != want) continue;
                    // Rounds down, then clamps to 0–100, e.g. 57.9 becomes 57 and 150 becomes 100.
                    s.m_level = Mathf.Clamp(Mathf.Floor(level), 0f, 100f);
                    s.m_accumulator = 0f;
                    args.Context.AddString($"{ZallarexSkills.NameOf(type)} is now {s.m_level:0}.");
                    // Stops at the first match, so the not-found message below only runs when
                    // nothing matched.
                    return;
                }
                args.Context.AddString("No skill by that name (use the name from the Skills menu).");
            }, isCheat: true);
            new Terminal.ConsoleCommand("zallarex_elite", "<monster> <affix> [more affixes] [stars] [infusions] - spawn a monster as an Elite with those affixes (zallarex_elite list: every affix and infusion), e.g. zallarex_elite Greydwarf Thorned 20", args => Affixes.SpawnCommand(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_singularity1", "- new Singularities you see are the black hole in orange (for comparing; this game only)", args => Mage.SingularityFx.LookCommand(args, 1));
            new Terminal.ConsoleCommand("zallarex_singularity2", "- new Singularities you see are the black hole in violet (the default)", args => Mage.SingularityFx.LookCommand(args, 2));
            new Terminal.ConsoleCommand("zallarex_weather", "<name|reset> - force the weather for every player (Clear, Rain, ThunderStorm, Snow, SnowStorm, Mistlands_clear...); reset = normal weather", args => WorldTesting.WeatherCommand(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_time", "<0-1|reset> - lock the time of day for every player (0.5 = noon, 0 = midnight); reset = normal time", args => WorldTesting.TimeCommand(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_range", "[rings] - show how many meters away the spot under your crosshair is (again to turn off); rings = also draw rings on the ground at 5, 10, 20, 30 and 40 m", args => RangeMeter.Command(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_anims", "<monster> - list the animations and animation triggers of the nearest monster of that kind (within 60 m), and which attack uses which", args => MonsterAnims.Command(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_chainmsg", "- toggle a message each time one of your Chain Ignition burns jumps to another enemy (shows the chance and whether the tick was a crit)", args => Mage.ChainIgnition.MessageCommand(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_staffcheck", "- what the Beginner's Lightning Staff fires, what older ZallaRex versions would have fired, and every Eikthyr projectile (red = spawns a creature)", args => StaffAccuracyPatch.CheckCommand(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_loot", "[rarity] [item level] [item] - drop a piece of ZallaRex gear at your feet (default: Rare, your level, a random piece for that level); zallarex_loot cap - the furthest biome your gear drops can come from", args => ZallarexLoot.Command(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_give", "<item> [amount] - put items straight into your inventory (no dropping on the ground), e.g. zallarex_give Coins 5000; stops when your inventory is full", args => GiveCommand(args), isCheat: true);
            new Terminal.ConsoleCommand("zallarex_eitrlog", "[seconds | stop] - log where your Eitr goes and comes from for a while (default 60 s), then print a summary", args =>
            {
                // "stop" in any case ends logging early instead of starting a new log.
                if (args.Args.Length >= 2 && args.Args[1].ToLowerInvariant() == "stop") { EitrLog.Stop(); return; }
                // Any other first argument is read as seconds; missing or unparseable gives 60.
                float seconds = args.Args.Length >= 2 && float.TryParse(args.Args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 60f;
                EitrLog.Start(args, seconds);
            }, isCheat: true);
            new Terminal.ConsoleCommand("zallarex_throwrelease", "<0-1> [cast speed] - when Firebolt and the other projectile spells leave your hand (0 = instantly)", args =>
            {
                var player = Player.m_localPlayer;
                // Each argument is optional; release is clamped to 0–1, and with no arguments the
                // command only reports the current values.
                if (args.Args.Length >= 2 && float.TryParse(args.Args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) ZallarexConfig.ThrowRelease.Value = Mathf.Clamp01(v);
                // Cast speed is clamped to 0.5–4 before it is stored.
                if (args.Args.Length >= 3 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float spd)) ZallarexConfig.ThrowSpeed.Value = Mathf.Clamp(spd, 0.5f, 4f);
                // The delay is computed for one fixed cast animation; speed is floored at 0.1 for
                // the calculation, and with no local player it reports 0.
                float delay = player != null ? CastAnims.ReleaseDelay(player, "MagicAttackDirect1H01_R", Mathf.Max(0.1f, ZallarexConfig.ThrowSpeed.Value), ZallarexConfig.ThrowRelease.Value) : 0f;
                args.Context.AddString($"Projectile release point {ZallarexConfig.ThrowRelease.Value:0.##}, cast speed {ZallarexConfig.ThrowSpeed.Value:0.##}: the spell leaves your hand {delay:0.00} s after you cast.");
            }, isCheat: true);

            new Terminal.ConsoleCommand("zallarex_skillinfo", "<skill name> - a skill's level, progress and EXP multipliers (for checking EXP rates)", args =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                if (args.Args.Length < 2) { args.Context.AddString("Usage: zallarex_skillinfo <skill name>"); return; }
                // Unlike zallarex_setskill there is no level argument, so every word after the
                // command is part of the name.
                string want = string.Join("", args.Args, 1, args.Args.Length - 1).Replace(" ", "").ToLowerInvariant();
                foreach (var s in player.GetSkills().GetSkillList())
                {
                    if (s?.m_info == null) continue;
                    var type = s.m_info.m_skill;
                    if (ZallarexSkills.NameOf(type).Replace(" ", "").ToLowerInvariant() != want && type.ToString().ToLowerInvariant() != want) continue;
                    // Starts at 1 so status effects can scale it by ref; if ModifyRaiseSkill
                    // throws, the exception is swallowed and whatever value it held is used.
                    float seSkillRaise = 1f;
                    try { player.GetSEMan().ModifyRaiseSkill(type, ref seSkillRaise); } catch { }
                    // The three factors multiply, e.g. config 2, status effects 1.5 and world 1
                    // give x3.
                    float mult = ZallarexSkills.ExpMultiplier.Value * seSkillRaise * Game.m_skillGainRate;
                    // Shows progress as accumulator over the EXP the skill's current level
                    // requires.
                    args.Context.AddString($"{ZallarexSkills.NameOf(type)}: level {s.m_level:0}, {s.m_accumulator:0.##} / {ZallarexSkills.Requirement(s.m_level):0.##} EXP to the next level.");
                    args.Context.AddString($"EXP multiplier x{mult:0.###} (config x{ZallarexSkills.ExpMultiplier.Value:0.##}, status effects x{seSkillRaise:0.###}, world x{Game.m_skillGainRate:0.##}).");
                    return;
                }
                args.Context.AddString("No skill by that name (use the name from the Skills menu).");
            }, isCheat: true);

            // Shares its name with the earlier zallarex_anims; with a monster argument it calls
            // the same MonsterAnims.Command, so both behave alike in that case.
            new Terminal.ConsoleCommand("zallarex_anims", "[monster] - list ZallaRex's cast animations (try one with zallarex_anim); with a monster, the nearest one's animations", args =>
            {
                if (args.Args.Length > 1) { MonsterAnims.Command(args); return; }   // one name, two commands: the monster's list too
                var names = new System.Collections.Generic.List<string>();
                // Drops female variants and strips the 7-character "HumanM_" prefix so each
                // animation is listed once under its plain name.
                foreach (string n in CastAnims.Names)
                    if (!n.StartsWith("HumanF_")) names.Add(n.StartsWith("HumanM_") ? n.Substring(7) : n);
                names.Sort();
                if (names.Count == 0) { args.Context.AddString("No cast animations loaded."); return; }
                args.Context.AddString($"{names.Count} animations (your character's male/female version is used):");
                // Prints rows of four; Math.Min trims the last row, e.g. 10 names print as 4, 4
                // and 2.
                for (int i = 0; i < names.Count; i += 4)
                    args.Context.AddString("  " + string.Join("   ", names.GetRange(i, System.Math.Min(4, names.Count - i))));
            });
            new Terminal.ConsoleCommand("zallarex_sounds", "[filter] - list the game's sound and effect names (e.g. zallarex_sounds sfx_staff)", args =>
            {
                // With no filter the list defaults to names containing or starting with "sfx_", as
                // FxPreview.AllNames interprets the filter.
                string filter = args.Args.Length > 1 ? args.Args[1] : "sfx_";
                var names = ZallaRex.Mage.FxPreview.AllNames(filter);
                if (names.Count == 0) { args.Context.AddString("Nothing matches \"" + filter + "\"."); return; }
                args.Context.AddString($"{names.Count} names matching \"{filter}\" (play one with zallarex_sound <name>):");
                // Same row layout as the animation list, three names per row.
                for (int i = 0; i < names.Count; i += 3)
                    args.Context.AddString("  " + string.Join("   ", names.GetRange(i, System.Math.Min(3, names.Count - i))));
            });
            new Terminal.ConsoleCommand("zallarex_sound", "<name> - play a sound or effect's sound where you stand (see zallarex_sounds)", args =>
            {
                if (args.Args.Length < 2 || Player.m_localPlayer == null) { args.Context.AddString("Usage: zallarex_sound <name>, e.g. zallarex_sound sfx_fire_loop"); return; }
                // Plays one meter above the player's position; a false result means the name was
                // not found or has no sound.
                if (!ZallaRex.Mage.FxPreview.PlaySound(args.Args[1], Player.m_localPlayer.transform.position + Vector3.up, 8f))
                    args.Context.AddString(args.Args[1] + ": not found, or it has no sound (zallarex_sounds lists them).");
            });
            new Terminal.ConsoleCommand("zallarex_anim", "<name> [speed] - play a cast animation on your character (see zallarex_anims)", args =>
            {
                if (args.Args.Length < 2) { args.Context.AddString("Usage: zallarex_anim <name> [speed], e.g. zallarex_anim MagicAttackOmni01"); return; }
                // Speed is optional and defaults to 1; parsed with the invariant culture.
                float speed = args.Args.Length > 2 && float.TryParse(args.Args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 1f;
                if (!CastAnims.Play(Player.m_localPlayer, args.Args[1], speed))
                    args.Context.AddString("No animation called " + args.Args[1] + " (zallarex_anims lists them).");
            });
        }

        /// <summary>Spawn an item straight into the player's inventory at once (unlike zallarex_loot, which drops it on the ground).</summary>
        private static void GiveCommand(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            // Needs both a spawned player and the item database, so it fails early in the main
            // menu.
            if (player == null || ObjectDB.instance == null) { args.Context.AddString("Load into a world first."); return; }
            if (args.Args.Length < 2) { args.Context.AddString("zallarex_give <item> [amount], e.g. zallarex_give Coins 5000"); return; }
            string item = args.Args[1];
            // Amounts below 1 become 1; a missing or unparseable amount also gives 1.
            int amount = args.Args.Length >= 3 && int.TryParse(args.Args[2], out int n) ? Mathf.Max(1, n) : 1;

            // Tries the exact prefab lookup first, then a case-insensitive scan of every item
            // prefab so "coins" finds "Coins".
            GameObject? prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) foreach (var p in ObjectDB.instance.m_items) if (p != null && string.Equals(p.name, item, System.StringComparison.OrdinalIgnoreCase)) { prefab = p; break; }
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A prefab without an ItemDrop component cannot become an inventory item, so it is
            // treated as not found.
            if (drop == null) { args.Context.AddString("No item called " + item + " (use the prefab name, like Coins or ArrowBloodGold)."); return; }

            var inv = player.GetInventory();
            int left = amount;
            while (left > 0)
            {
                // A fresh clone each pass, so every stack added is its own ItemData rather than
                // the prefab's shared one.
                var prototype = drop.m_itemData.Clone();
                prototype.m_dropPrefab = prefab;
                // Starts at a full stack or whatever is left, whichever is smaller, e.g. max stack
                // 50 and amount 120 give stacks of 50, 50 and 20.
                prototype.m_stack = Mathf.Min(Mathf.Max(1, prototype.m_shared.m_maxStackSize), left);
                // Halve the stack until the inventory can take it.
                while (prototype.m_stack > 0 && !inv.CanAddItem(prototype, prototype.m_stack)) prototype.m_stack /= 2;
                // Ends the loop when halving reaches 0 (50, 25, 12, 6, 3, 1, 0), meaning not even
                // one item fits, or when AddItem refuses.
                if (prototype.m_stack <= 0 || !inv.AddItem(prototype)) break;
                left -= prototype.m_stack;
            }
            // Counts what actually went in, which is less than asked when the inventory filled up.
            int given = amount - left;

            // Uses the localized display name when localization is loaded, otherwise the prefab
            // name.
            string name = Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab!.name;
            // Reports the shortfall as well when some of the amount did not fit.
            args.Context.AddString(left > 0 ? $"Gave {given} {name}; your inventory is full ({left} didn't fit)." : $"Gave {given} {name}.");
        }
    }
}
