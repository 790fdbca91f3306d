/*
 * Runs the plug-in outside the game by building just enough of the game's objects and feeding it
 * text commands. The constructor sets everything up in a fixed order: config path, other mods,
 * plug-in, HUD widgets, player and voice chat. Step is then called once per input line. It parses
 * words such as "health=50" or "Section:Key=value" into game or config state, runs one or more
 * frames through Engine.RunFrame while capturing console output, and returns one summary line.
 * That line describes the HUD, its status icons, the hover text and any log output. Dispose
 * destroys every root object and clears the loaded plug-in list so another Host can start fresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CustomHUD;
using Dissonance;
using Frailty;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UsualScrap.Behaviors.Effects;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in the way the mod loader does, sets up what the game has,
    /// and runs frames from lines of "name=value" words.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One frame at 60 frames per second; every frame that Step runs advances by this much
        /// time.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// Key in Chainloader.PluginInfos whose presence stands for that mod being loaded; the
        /// "frailty" word adds or removes it.
        /// </summary>
        private const string FrailtyMedical = "SomeAuthor.FrailtyMedical";

        private readonly Plugin plugin;
        private readonly HUDManager hudManager;
        private readonly PlayerControllerB player;
        private readonly DissonanceComms comms;
        private readonly IngamePlayerSettings settings;
        private readonly VoicePlayerState voice;
        private readonly FrailtyConfig frailty;
        private readonly OtherMod mod;
        /// <summary>
        /// Every top-level object the host creates, recorded by Root so Dispose can destroy them
        /// all; child rects go with their roots.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// The status icon the simulated pointer is over, so Hover can send it an exit before
        /// entering the next one.
        /// </summary>
        private StatusIcon pointerOver;

        public Host(string configDir)
        {
            // The mod loader: the other mods, then this plug-in on the manager object.
            Paths.ConfigPath = configDir;
            // Touching the type loads its assembly before the plug-in starts, so a by-name lookup
            // such as StatusPanel.InjectorOn can find it.
            _ = typeof(ProductivityAutoinjectorEffect).Assembly;
            // saveOnInit is true, so Frailty.cfg is written at once when it does not exist yet.
            frailty = new FrailtyConfig(new ConfigFile(Path.Combine(configDir, "Frailty.cfg"), true));
            // Paths.ConfigPath must already point at configDir here, because the plug-in's base
            // constructor builds its config file path from it.
            plugin = Root("BepInEx_Manager").AddComponent<Plugin>();
            Chainloader.PluginInfos[Plugin.GUID] = new PluginInfo();

            // The game's HUD: a canvas, the utility slot, the push-to-talk icon and the control tips.
            var canvas = (RectTransform)Root("Canvas", typeof(RectTransform)).transform;
            // Canvas size in UI units; the container below stretches to fill it.
            canvas.sizeDelta = new Vector2(860f, 520f);
            // Anchors spanning 0..1 with a zero size delta make the container exactly cover the
            // canvas.
            RectTransform container = Rect("HUDContainer", canvas, Vector2.zero, Vector2.zero);
            container.anchorMin = Vector2.zero;
            container.anchorMax = new Vector2(1f, 1f);
            // Rect anchors at the container's top-left, so (420, -40) places the slot 420 units
            // right of and 40 units below that corner.
            RectTransform slot = Rect("ItemOnlySlot", container, new Vector2(420f, -40f), new Vector2(40f, 40f));
            // Both control tips share this font asset and its material; Show reports the name of
            // the font the stamina text ends up with.
            var tipFont = new TMP_FontAsset { name = "ControlTips SDF", material = new Material { name = "ControlTips Outline" } };

            hudManager = Root("HUDManager").AddComponent<HUDManager>();
            hudManager.HUDContainer = container.gameObject;
            hudManager.itemOnlySlotIconFrame = Rect("Frame", slot, Vector2.zero, new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
            hudManager.itemOnlySlotIcon = Rect("Icon", slot, Vector2.zero, new Vector2(32f, 32f)).gameObject.AddComponent<Image>();
            hudManager.utilitySlotKeyText = Rect("KeyText", slot, new Vector2(0f, -28f), new Vector2(40f, 16f)).gameObject.AddComponent<TextMeshProUGUI>();
            hudManager.utilitySlotKeyText.text = "[TAB]";
            hudManager.PTTIcon = Rect("PTTIcon", container, new Vector2(380f, -84f), new Vector2(24f, 24f)).gameObject.AddComponent<Image>();
            // Two tips stacked down the right side: ControlTip0 at y -20 and ControlTip1 at y -40.
            hudManager.controlTipLines = Enumerable.Range(0, 2).Select(i =>
            {
                var tip = Rect("ControlTip" + i, container, new Vector2(700f, -20f - 20f * i), new Vector2(150f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
                tip.font = tipFont;
                tip.fontSharedMaterial = tipFont.material;
                return tip;
            }).ToArray();

            // The local player, the voice chat and the player's settings.
            player = Root("Player").AddComponent<PlayerControllerB>();
            // The player counts as the local, controlled one, which the plug-in's reading of
            // player state may depend on.
            player.IsOwner = true;
            player.isPlayerControlled = true;
            // OtherMod and StatusPanel.InjectorOn both reach the player through
            // GameNetworkManager.Instance.localPlayerController, so this link must exist.
            Root("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;
            var round = Root("StartOfRound").AddComponent<StartOfRound>();
            comms = round.gameObject.AddComponent<DissonanceComms>();
            comms.LocalPlayerName = "Player";
            // The voice state is listed under the local player's name; the "speaking" word toggles
            // its IsSpeaking.
            voice = new VoicePlayerState { Name = comms.LocalPlayerName };
            comms.Players.Add(voice);
            round.voiceChatModule = comms;
            settings = Root("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            mod = Root("OtherMod").AddComponent<OtherMod>();
        }

        /// <summary>
        /// Creates a top-level object with the given components and records it for Dispose.
        /// </summary>
        private GameObject Root(string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            roots.Add(go);
            return go;
        }

        /// <summary>
        /// Makes a child rect anchored at its parent's top-left corner. worldPositionStays false
        /// keeps the given size and position as local values. A negative y in position moves the
        /// rect down.
        /// </summary>
        private static RectTransform Rect(string name, RectTransform parent, Vector2 position, Vector2 size)
        {
            var r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.sizeDelta = size;
            r.anchoredPosition = position;
            return r;
        }

        /// <summary>Sets the game's state from the line's words, runs its frames and tells what
        /// the HUD shows, after a line for each word that could not be used.</summary>
        public string Step(string line)
        {
            // Errors are collected per word, so one bad word does not stop the rest of the line
            // from being applied.
            var errors = new List<string>();
            int frames = 1;
            // The stamina change and shown statuses last only for this line. StatusPanel drops
            // statuses that are not shown again each frame, so a status must be repeated on every
            // line to stay.
            mod.delta = 0f;
            mod.shows.Clear();
            foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = word.IndexOf('=');
                try
                {
                    // An index of 0 or less catches both a missing '=' and an empty name such as
                    // "=5".
                    if (eq <= 0) throw new ArgumentException("expected name=value");
                    // Set returns false for a name it does not know. Parse failures inside it
                    // throw and land in the same error list.
                    if (!Set(word.Substring(0, eq), word.Substring(eq + 1), ref frames)) throw new ArgumentException("unknown name");
                }
                catch (Exception e) { errors.Add("error: " + word + ": " + e.Message); }
            }

            // Console output is captured while frames run, so log lines that loggers write to the
            // console end up in the result. The finally block restores the console even if a frame
            // throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { for (int i = 0; i < frames; i++) Engine.RunFrame(FrameTime); }
            finally { Console.SetOut(console); }
            // The HUD summary is always the last line, after one line per rejected word.
            errors.Add(Show(log.ToString()));
            return string.Join(Environment.NewLine, errors);
        }

        /// <summary>
        /// Applies one name=value pair. A name with a colon is a config setting; any other name is
        /// matched against the fixed list below.
        /// </summary>
        private bool Set(string name, string value, ref int frames)
        {
            int colon = name.IndexOf(':');
            if (colon > 0)
            {
                // "My_Section:Key" gives section "My Section" and key "Key". Only the section gets
                // underscores turned into spaces.
                var def = new ConfigDefinition(name.Substring(0, colon).Replace('_', ' '), name.Substring(colon + 1));
                if (!plugin.Config.Keys.Contains(def)) return false;
                // An unreadable value leaves the setting unchanged without an error, because
                // SetSerializedValue swallows parse failures.
                plugin.Config[def].SetSerializedValue(value);
                return true;
            }
            switch (name)
            {
                // frames=0 or a negative count runs no frames, but the HUD is still reported.
                case "frames": frames = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "health": player.health = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "extra": StatusApi.SetExtraHealth(Number(value)); break;
                case "delta": mod.delta = Number(value); break;
                case "meter": player.sprintMeter = Number(value); break;
                case "weight": player.carryWeight = Number(value); break;
                case "sprinting": player.isSprinting = Flag(value); break;
                case "mic": settings.settings.micEnabled = Flag(value); break;
                case "ptt": settings.settings.pushToTalk = Flag(value); break;
                case "muted": comms.IsMuted = Flag(value); break;
                case "speaking": voice.IsSpeaking = Flag(value); break;
                case "laceration": frailty.LacerationOn.Value = Flag(value); break;
                case "frailty":
                    if (Flag(value)) Chainloader.PluginInfos[FrailtyMedical] = new PluginInfo();
                    else Chainloader.PluginInfos.Remove(FrailtyMedical);
                    break;
                case "injector":
                    var effect = player.GetComponent<ProductivityAutoinjectorEffect>();
                    // Adds or removes the injector component only when its presence differs from
                    // the flag, so repeating the same value changes nothing.
                    if (Flag(value) && effect == null) player.gameObject.AddComponent<ProductivityAutoinjectorEffect>();
                    if (!Flag(value) && effect != null) UnityEngine.Object.Destroy(effect);
                    break;
                case "show":
                    int split = value.IndexOf(':');
                    // Splits at the first colon only. "show=debuff:Bleeding_out" gives key
                    // "debuff" and title "Bleeding out". With no colon the title is empty, so
                    // StatusIcon.Show takes the title from StatusInfo.
                    mod.shows.Add(split < 0 ? (value, "") : (value.Substring(0, split), value.Substring(split + 1).Replace('_', ' ')));
                    break;
                case "hover": Hover(int.Parse(value, CultureInfo.InvariantCulture)); break;
                default: return false;
            }
            return true;
        }

        private static float Number(string value) => float.Parse(value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Only "1", "true" and "on" count as true; anything else, including "True" or "yes", means
        /// false.
        /// </summary>
        private static bool Flag(string value) => value == "1" || value == "true" || value == "on";

        // The pointer leaves the icon it was over and enters the Nth one (0: none).
        private void Hover(int n)
        {
            // Inactive icons are counted too, matching the list that Show reports, so N refers to
            // the same order.
            StatusIcon[] icons = StatusPanel.instance.GetComponentsInChildren<StatusIcon>(true);
            if (n > icons.Length) throw new ArgumentException("there are " + icons.Length + " status icons");
            // The exit goes first, so the panel clears its hovered icon before the new one takes
            // it. An N of 0 or below leaves nothing hovered.
            if (pointerOver != null) pointerOver.OnPointerExit(new PointerEventData());
            pointerOver = n > 0 ? icons[n - 1] : null;
            if (pointerOver != null) pointerOver.OnPointerEnter(new PointerEventData());
        }

        // One line of what the HUD shows.
        private string Show(string log)
        {
            CustomHUD_Mono hud = CustomHUD_Mono.instance;
            // The HUD object exists only after the plug-in has built it, which may take a frame.
            if (hud == null) return "no HUD yet";
            var hudRect = (RectTransform)hud.transform;
            var inv = CultureInfo.InvariantCulture;
            Image green = Find<Image>(hud, "LansaNix ExtraHealth");
            Image mic = Find<Image>(hud, "LansaNix Mic");
            var (slotLeft, slotCenter) = Edges(hudRect, hudManager.itemOnlySlotIconFrame.rectTransform);
            var status = StatusPanel.instance.GetComponentsInChildren<StatusIcon>(true)
                .Select(i => string.Format("{0} \"{1}\" {2}", i.key, i.title, i.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text));
            // Newlines in the title/description text become " / " to keep the summary on one line.
            string hover = Find<TextMeshProUGUI>(hud, "HoverText").text.Replace("\n", " / ");
            var parts = new List<string>
            {
                string.Format(inv, "health {0} | {1} bar {2:0.000} w {3:0}", hud.healthText.text, hud.healthText2.text,
                    hud.healthBar.fillAmount, hud.healthBar.rectTransform.rect.width),
                green == null ? "green none" : string.Format(inv, "green {0} {1:0.000} x {2:0}", green.enabled ? "on" : "off",
                    green.fillAmount, GreenLeft(hudRect, green)),
                string.Format(inv, "stamina {0} bar {1:0.000} {2}", hud.staminaText.text, hud.staminaBar.fillAmount, hud.staminaBar.color),
                "weight " + hud.carryText.text,
                string.Format(inv, "slot x {0:0} y {1:0} key {2}", slotLeft, slotCenter, hudManager.utilitySlotKeyText.enabled ? "shown" : "hidden"),
                (mic.enabled ? "mic " + mic.sprite.name + " " + mic.color : "mic hidden") + string.Format(inv, " ptt {0:0.00}", hudManager.PTTIcon.color.a),
                "font " + hud.staminaText.font.name,
                "status [" + string.Join(", ", status) + "] hover \"" + hover + "\"",
            };
            // Captured log lines are trimmed and blank ones dropped, then joined into one "log:"
            // part.
            string[] lines = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length > 0) parts.Add("log: " + string.Join(" | ", lines));
            return string.Join("; ", parts);
        }

        private static T Find<T>(Component under, string name) where T : Component =>
            under.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == name);

        // The left edge and vertical center of a rect in HUD coordinates.
        private static (float left, float center) Edges(RectTransform hud, RectTransform r)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so only the
            // first two are needed for the left edge and vertical middle.
            var corners = new Vector3[4];
            r.GetWorldCorners(corners);
            Vector3 bottomLeft = hud.InverseTransformPoint(corners[0]), topLeft = hud.InverseTransformPoint(corners[1]);
            return (bottomLeft.x, (bottomLeft.y + topLeft.y) / 2f);
        }

        // Where the visible part of the green overlay starts: it fills back from its right end.
        private static float GreenLeft(RectTransform hud, Image green)
        {
            float left = Edges(hud, green.rectTransform).left;
            // With fill origin 1 the filled part hugs the right end. For a width of 200 and
            // fillAmount 0.25, the visible part starts 150 units right of the rect's left edge.
            return green.fillOrigin == 1 ? left + green.rectTransform.rect.width * (1f - green.fillAmount) : left;
        }

        public void Dispose()
        {
            foreach (GameObject go in roots) UnityEngine.Object.Destroy(go);
            // Clearing the static plug-in list keeps one Host's registered plug-ins from leaking
            // into the next.
            Chainloader.PluginInfos.Clear();
        }

        /// <summary>Another mod: reports the stamina it changes and keeps showing its statuses,
        /// each frame from its own Update.</summary>
        private class OtherMod : MonoBehaviour
        {
            /// <summary>
            /// Per-frame change to the sprint meter; Step resets it to 0 at the start of every
            /// line.
            /// </summary>
            internal float delta;
            internal readonly List<(string key, string title)> shows = new List<(string, string)>();

            private void Update()
            {
                // The meter is clamped to 0..1 before the change is reported, so the reported
                // delta can be larger than what the meter really moved.
                if (delta != 0f)
                {
                    PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
                    player.sprintMeter = Mathf.Clamp01(player.sprintMeter + delta);
                    StatusApi.ReportStaminaDelta(delta);
                }
                // Statuses are re-sent every frame because StatusPanel clears what was shown after
                // each frame. Each is a problem (not a buff) with a red frame and a "0:30" timer.
                foreach (var (key, title) in shows)
                    StatusApi.Show(key, null, false, new Color(1f, 0.35f, 0.35f), "0:30", Color.white, title, "");
            }
        }
    }
}
