/*
 * Maps status ids to a title, hover text and tint colour through a fixed dictionary. TryGet copies
 * the matching entry. When a given plugin id is loaded, it rewrites the body for five ids, and two
 * of those choose between texts using a boolean read by reflection from another plugin's config
 * object. The reflection targets are looked up once and cached, but the boolean is read again on
 * every call. Unknown keys return false, with the key as the title, an empty body and white.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CustomHUD
{
    /// <summary>
    /// Titles and hover text for every status id in the panel, with refined text
    /// when Frailty's medical items are installed.
    /// </summary>
    internal static class StatusInfo
    {
        /// <summary>
        /// Tint colours shared by the entries, as Unity RGB in the 0 to 1 range with alpha left at
        /// 1.
        /// </summary>
        private static readonly Color Injury = new Color(1f, 0.35f, 0.35f);
        private static readonly Color TZP = new Color(1f, 0.72f, 0.11f);
        private static readonly Color Injector = new Color(0.0f, 0.86f, 1.0f);

        /// <summary>
        /// Guards the one-time reflection lookup; once set, missing types or properties stay null
        /// and are not searched for again.
        /// </summary>
        private static bool noHealChecked;
        private static PropertyInfo cfgInstance;
        private static PropertyInfo cfgLacOn;

        /// <summary>
        /// Checked on every access against the chainloader's table of loaded plugin ids, so nothing
        /// is cached here.
        /// </summary>
        private static bool FrailtyMedical => Chainloader.PluginInfos.ContainsKey("SomeAuthor.FrailtyMedical");

        private static bool NoHealRule
        {
            get
            {
                try
                {
                    if (!noHealChecked)
                    {
                        // The flag is set before the lookup, so if FindType or GetProperty throws,
                        // the catch returns false and later calls do not repeat the failing
                        // search.
                        noHealChecked = true;
                        System.Type cfg = Plugin.FindType("Frailty", "Frailty.FrailtyConfig");
                        cfgInstance = cfg?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        cfgLacOn = cfg?.GetProperty("LacerationOn");
                        // Both properties must exist on the config type; if the second one is
                        // absent, cfgLacOn is cleared and the rule always reads false.
                        if (cfgLacOn == null || cfg?.GetProperty("UsualScrapCompat") == null) cfgLacOn = null;
                    }

                    // The chain runs from the static Instance, to the LacerationOn entry on it, to
                    // that entry's Value property found by name; a null at any step carries
                    // through as null.
                    object inst = cfgInstance?.GetValue(null);
                    object entry = inst != null ? cfgLacOn?.GetValue(inst) : null;
                    object lac = entry?.GetType().GetProperty("Value")?.GetValue(entry);
                    // Only a boxed true counts; null, a non-bool value or false all give false.
                    return (lac is bool b) && b;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Lookups use the default case-sensitive string comparer, so keys must match exactly,
        /// including the "buff:" prefix.
        /// </summary>
        private static readonly Dictionary<string, (string title, string body, Color color)> entries =
            new Dictionary<string, (string, string, Color)>
        {
            ["BrokenLeg"] = ("Broken Leg", "Your leg is broken: you limp, and sprinting drains your stamina much faster.", Injury),
            ["FracturedLeg"] = ("Fractured Leg", "Your leg is cracked: sprinting drains your stamina faster.", Injury),
            ["BrokenArm"] = ("Broken Arm", "Your arm is broken: you can only hold light items, anything heavier slips out of your hands.", Injury),
            ["FracturedArm"] = ("Fractured Arm", "Your arm is cracked: heavy items slip out of your hands.", Injury),

            // Frailty.
            ["Bleeding"] = ("Bleeding", "You're bleeding: your health doesn't regenerate and you leave a blood trail.", Injury),
            ["Blindness"] = ("Blinded", "Hot steam in your eyes: a bright glare washes out your vision.", Injury),
            ["Concussed"] = ("Concussed", "Your head took a hit: your vision blurs when you move, with a red tint and dark edges.", Injury),
            ["Laceration"] = ("Laceration", "A deep wound: if the timer runs out, it turns into Fatal Bleeding.", Injury),
            ["FatalBleeding"] = ("Fatal Bleeding", "You're bleeding out: you keep losing health until it stops, and it can kill you. Healing keeps you alive.", Injury),

            // Together.zip Paralyze.
            ["Paralyze"] = ("Paralyze", "Electricity in your body: every now and then it locks you up for a moment. Higher levels lock you up more often.", Injury),
            ["Paralyze2"] = ("Paralyze II", "Stronger shocks: it locks you up more often than level I.", Injury),
            ["Paralyze3"] = ("Paralyze III", "Full of electricity: it locks you up the most often.", Injury),
            ["Paralysis"] = ("Paralysis", "Locked up: you can't move or jump, and your camera turns slowly.", Injury),

            // Together.zip Mold: two stages, spreading stage first.
            ["Infected"] = ("Infected", "Spores are growing inside you: you can cough them onto your crew when you talk. The ship's shower or weed killer can still clear it.", Injury),
            ["Blooming"] = ("Blooming", "It's about to burst out of you: it grows faster near your crew, and at the end you can barely move. Nothing can stop it now.", Injury),

            // Together.zip Personal Space.
            ["Paranoid"] = ("Paranoid", "You've been alone too long: you hear things that aren't there, and soon doors move on their own. Find your crew to calm down.", Injury),

            // Feature modules' own buffs.
            ["buff:Injector"] = ("Productivity Auto-Injector", "The injector kicks in: you move faster, jump higher and don't feel the weight you carry.", Injector),
        };

        /// <summary>Looks up a status. With Frailty's medical items installed, some texts
        /// are reworded, and the bleeding texts depend on Frailty's NoHeal rule.</summary>
        public static bool TryGet(string key, out string title, out string body, out Color color)
        {
            if (entries.TryGetValue(key, out var e))
            {
                title = e.title; body = e.body; color = e.color;
                // Only the body changes here; the title and colour still come from the table
                // entry.
                if (FrailtyMedical)
                {
                    switch (key)
                    {
                        case "Bleeding":
                            // NoHealRule is read on each call, so a change to the other plugin's
                            // setting shows up on the next lookup.
                            body = NoHealRule
                                ? "You're bleeding: you can't heal except with a Bandage, First Aid Kit or Epinephrine, and you leave a blood trail. A Bandage or First Aid Kit stops it."
                                : "You're bleeding: your health doesn't regenerate and you leave a blood trail. A Bandage or First Aid Kit stops it.";
                            break;
                        case "Laceration":
                            body = "A deep wound: patch it with a Bandage or First Aid Kit before the timer runs out, or it turns into Fatal Bleeding.";
                            break;
                        case "FatalBleeding":
                            body = NoHealRule
                                ? "You're bleeding out: you keep losing health and it can kill you. Only a Bandage, First Aid Kit or Epinephrine can heal you. A Bandage turns it back into Bleeding, a First Aid Kit stops it."
                                : "You're bleeding out: you keep losing health until it stops, and it can kill you. A Bandage turns it back into Bleeding, a First Aid Kit stops it, and healing keeps you alive.";
                            break;
                        case "Infected":
                            body = "Spores are growing inside you: you can cough them onto your crew when you talk. The ship's shower, weed killer or an Antifungal can still clear it.";
                            break;
                        case "Blooming":
                            body = "It's about to burst out of you: it grows faster near your crew, and at the end you can barely move. Only an Antifungal can stop it now.";
                            break;
                    }
                }
                return true;
            }
            // Out parameters must be assigned on every path, and the title falls back to the key
            // itself.
            title = key; body = ""; color = Color.white;
            return false;
        }
    }
}
