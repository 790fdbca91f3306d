using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CustomHUD
{
    /// <summary>
    /// Keeps the settings file where people expect it: one section per box, in the
    /// order the boxes are in, every setting right under the section it belongs to.
    /// If this fails, Save carries on the way it always does.
    /// </summary>
    internal static class ConfigTidy
    {
        internal static ConfigFile Ours;      // set by the main class once the file is ours
        internal static string[] Order = { };

        /* Hands the writing of our own settings file to SavePrefix, so the sections
         * come out in the order the boxes are in. */
        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)),
                          prefix: new HarmonyMethod(typeof(ConfigTidy), nameof(SavePrefix)));
        }

        /* Settings whose section has been renamed since they were last saved are left
         * orphaned under their old sections, in boxes that no longer exist.
         * They're moved to where they belong, and the ones in the sections that have
         * gone are thrown away. */
        internal static void MoveRenamed(ConfigFile cfg, Func<string, string, string> target, Func<string, bool> oldSection)
        {
            try
            {
                var orphaned = Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphaned == null || orphaned.Count == 0)
                    return;

                // The same key can live in several sections, so each key maps to all its
                // definitions.
                var current = cfg.Keys.GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.ToList());
                int moved = 0, removed = 0;
                // The keys are copied to a list because entries are removed from orphaned inside
                // the loop.
                foreach (ConfigDefinition d in orphaned.Keys.ToList())
                {
                    string bare = Bare(d.Section);
                    ConfigDefinition live = null;
                    if (current.TryGetValue(d.Key, out var sames))
                    {
                        // target gets the section without its number; a null answer means no
                        // preference.
                        string want = target != null ? target(bare, d.Key) : null;
                        live = want != null ? sames.FirstOrDefault(x => x.Section == want) : null;
                        // With the key in several sections and none matching target, nothing is
                        // moved.
                        if (live == null && sames.Count == 1)
                            live = sames[0];      // it only lives in one box now, wherever that box is
                    }

                    if (live != null && live.Section != d.Section)
                    {
                        // The saved text overwrites whatever value the live entry has now.
                        cfg[live].SetSerializedValue(orphaned[d]);
                        orphaned.Remove(d);
                        moved++;
                    }
                    else if (oldSection != null && oldSection(d.Section))
                    {
                        orphaned.Remove(d);
                        removed++;
                    }
                }
                if (moved + removed > 0)
                {
                    // Saving makes the moves and removals stick; for our file this goes through
                    // SavePrefix.
                    cfg.Save();
                    Plugin.Log($"Settings: moved {moved} to their new sections, removed {removed} old lines.");
                }
            }
            catch (Exception e) { Plugin.Log("Moving old settings: " + e.Message); }
        }

        // a section's own name, without any leading "N. " number
        internal static string Bare(string section)
        {
            // "3. Clock" gives "Clock", and so does "3.Clock", though Numbered needs whitespace
            // after the dot.
            var m = Regex.Match(section, @"^\d+\.\s*(.*)$");
            return m.Success ? m.Groups[1].Value : section;
        }

        // is this a numbered section?
        internal static bool Numbered(string section) => Regex.IsMatch(section, @"^\d+\.\s");

        /* The sections come out in the order of our own list, then the ones not in
         * it, in ordinal order. Each setting goes with its section; orphaned ones are
         * written without a description.
         * This does the same job BepInEx's own ConfigFile.Save does, and
         * leaves the original Save in charge if anything here goes wrong. */
        private static int Rank(string section) { int i = Array.IndexOf(Order, section); return i < 0 ? Order.Length : i; }

        private static bool SavePrefix(ConfigFile __instance)
        {
            // Only our own file is written in order; every other ConfigFile saves as usual.
            if (Ours == null || __instance != Ours)
                return true;
            // Returning false skips BepInEx's own Save; if Write throws, true lets the original
            // Save run and rewrite the whole file.
            try { Write(__instance); return false; }
            catch (Exception e) { Plugin.Log("Writing the settings in order: " + e.Message); return true; }
        }

        private static void Write(ConfigFile cfg)
        {
            var t       = Traverse.Create(cfg);
            object ioLock = t.Field("_ioLock").GetValue() ?? new object();
            var meta    = t.Field("_ownerMetadata").GetValue<BepInPlugin>();
            var entries = t.Property("Entries").GetValue<Dictionary<ConfigDefinition, ConfigEntryBase>>();
            var orphans = t.Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            if (entries == null) throw new InvalidOperationException("no entries");

            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(cfg.ConfigFilePath);
                if (dir != null)
                    Directory.CreateDirectory(dir);

                // Orphaned values go in too, so settings not bound this session stay in the file
                // with their last value.
                var rows = entries.Select(x => (def: x.Key, entry: x.Value, val: x.Value.GetSerializedValue()))
                                  .Concat((orphans ?? new Dictionary<ConfigDefinition, string>()).Select(x => (def: x.Key, entry: (ConfigEntryBase)null, val: x.Value)));

                using (var writer = new StreamWriter(cfg.ConfigFilePath, false, Utility.UTF8NoBom))
                {
                    if (meta != null)
                    {
                        writer.WriteLine(string.Format("## Settings file was created by plugin {0} v{1}", meta.Name, meta.Version));
                        writer.WriteLine("## Plugin GUID: " + meta.GUID);
                        writer.WriteLine();
                    }
                    // Sections missing from Order all rank Order.Length and then sort ordinally,
                    // e.g. with Order = {"1. Clock", "2. Map"}, "2. Map" ranks 1 and "Extra" ranks
                    // 2.
                    foreach (var group in rows.GroupBy(x => x.def.Section)
                                              .OrderBy(g => Rank(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + group.Key + "]");
                        foreach (var x in group)
                        {
                            // Every setting is set off from the one above by a blank line.
                            writer.WriteLine();
                            if (x.entry != null) x.entry.WriteDescription(writer);
                            writer.WriteLine(x.def.Key + " = " + x.val);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }
    }
}
