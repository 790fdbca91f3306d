using Dissonance;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CustomHUD
{
    // Put the utility slot (medical kits etc.) at the end of the health bar, and show a
    // mic icon at the end of the stamina bar while the local player is talking (push to
    // talk: while the talk key is held; otherwise when the game hears you talk).
    internal class HudExtras : MonoBehaviour
    {
        // Utility slot
        internal static ConfigEntry<bool> moveUtilitySlot;
        internal static ConfigEntry<bool> hideUtilityKey;
        internal static ConfigEntry<float> utilityOffsetX;
        internal static ConfigEntry<float> utilityOffsetY;

        // Mic icon
        internal static ConfigEntry<bool> showMic;
        internal static ConfigEntry<bool> showMuted;
        internal static ConfigEntry<float> micOffsetX;
        internal static ConfigEntry<float> micOffsetY;
        internal static ConfigEntry<float> micSize;
        internal static ConfigEntry<MicIconStyle> micStyle;
        internal enum MicIconStyle { Solid, TopGap, FullGap }

        /// <summary>
        /// Newest created instance; the config change callbacks reach the HUD through it.
        /// </summary>
        public static HudExtras instance;

        // Default spot of the utility slot (HUD coordinates), and where the mic icon
        // sits when no offset is used.
        private const float SlotLeft = 291f, SlotCenterY = -138f;
        private const float MicLeft = 277f, MicCenterY = -84f;
        /// <summary>
        /// Icon side at Size 1, e.g. Size 1.5 gives 54.
        /// </summary>
        private const float MicBaseSize = 36f;

        private RectTransform hudRect;

        // Utility slot
        private RectTransform slot;
        private RectTransform slotFrame;
        private Behaviour slotKeyText;
        /// <summary>
        /// Vanilla slot position read in Create. PlaceSlot always starts from it, so offsets and
        /// moves never stack up.
        /// </summary>
        private Vector3 slotHomePos;
        /// <summary>
        /// False means LateUpdate tries to place the slot again.
        /// </summary>
        private bool slotPlaced;

        // Mic icon
        private RectTransform micRect;
        private Image micImage;
        private Sprite micSprite;
        private Sprite mutedSprite;
        private Color talkingColor;
        private float talkHold; // keeps the mic icon up for a moment after speech level drops
        private Image vanillaPTT;
        /// <summary>
        /// Also caches null for a missing file, so that file is not loaded again.
        /// </summary>
        private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
        private float vanillaPTTAlpha = -1f; // opacity of the vanilla PTT icon we hid (-1 = not seen yet)

        // Red for the muted icon.
        private static readonly Color MutedColor = new Color(1f, 0.22f, 0.2f, 0.9f);

        internal static void Bind(ConfigFile config)
        {
            moveUtilitySlot = config.Bind("Utility slot", "NextToHealthBar", true, "Put the utility slot at the right end of the health bar. Off = where it was before (above the HUD).");
            hideUtilityKey = config.Bind("Utility slot", "HideKeyText", true, "Hide the [TAB] key text next to the utility slot.");
            utilityOffsetX = config.Bind("Utility slot", "OffsetX", 0f, "Move the utility slot left/right (negative = left).");
            utilityOffsetY = config.Bind("Utility slot", "OffsetY", 0f, "Move the utility slot up/down (negative = down).");
            showMic = config.Bind("Mic", "ShowMicIcon", true, "Show a mic icon at the right end of the stamina bar while you talk (push to talk: while the talk key is held; voice activation: while the game hears you). Off = no mic icon (the muted icon has its own setting).");
            showMuted = config.Bind("Mic", "ShowMutedIcon", true, "Show a red crossed-out mic while your mic is turned off in the game settings.");
            micStyle = config.Bind("Mic", "IconStyle", MicIconStyle.Solid,
                "How the mic icon is drawn.\n" +
                "Solid - one solid shape.\n" +
                "TopGap - the top part has an outline with a gap inside, like the battery icon; thin stand.\n" +
                "FullGap - the top part and the stand both have an outline with a gap inside.");
            micOffsetX = config.Bind("Mic", "OffsetX", 0f, "Move the mic icon left/right (negative = left).");
            micOffsetY = config.Bind("Mic", "OffsetY", 0f, "Move the mic icon up/down (negative = down).");
            // The 0.5..2 range gives an icon side of 18 to 72.
            micSize = config.Bind("Mic", "Size", 1f, new ConfigDescription("Size of the mic icon.", new AcceptableValueRange<float>(0.5f, 2f)));

            // Re-place the icons when the offsets/size change in the config manager.
            utilityOffsetX.SettingChanged += (_, _) => instance?.Dirty();
            utilityOffsetY.SettingChanged += (_, _) => instance?.Dirty();
            moveUtilitySlot.SettingChanged += (_, _) => instance?.Dirty();
            // Mic changes are applied at once. Slot changes only mark it dirty, because placing
            // the slot needs a computed layout and happens in LateUpdate.
            micOffsetX.SettingChanged += (_, _) => instance?.PlaceMic();
            micOffsetY.SettingChanged += (_, _) => instance?.PlaceMic();
            micSize.SettingChanged += (_, _) => instance?.PlaceMic();
            micStyle.SettingChanged += (_, _) => instance?.LoadMicSprites();
        }

        // Called when the HUD objects are created.
        internal static void Create(GameObject hud, HUDManager hudManager, CustomHUD_Mono mono)
        {
            var extras = hud.AddComponent<HudExtras>();
            // A new HUD replaces the instance the config callbacks use.
            instance = extras;
            extras.hudRect = (RectTransform)hud.transform;

            try
            {
                // The icon's parent is moved so the icon and its frame move together. If these
                // game fields are missing, slot stays null and PlaceSlot does nothing.
                extras.slot = hudManager.itemOnlySlotIcon.transform.parent as RectTransform;
                extras.slotFrame = hudManager.itemOnlySlotIconFrame != null ? hudManager.itemOnlySlotIconFrame.rectTransform : null;
                extras.slotKeyText = hudManager.utilitySlotKeyText;
                if (extras.slot != null) extras.slotHomePos = extras.slot.localPosition;
            }
            catch (Exception e) { Plugin.Log("Utility slot: " + e.Message); }

            // Talking color: the weight text's color.
            extras.talkingColor = mono.carryText != null ? mono.carryText.color : new Color(1f, 0.43f, 0f);
            // The icon is drawn fully opaque even if the weight text is faded.
            extras.talkingColor.a = 1f;

            extras.BuildMic();
        }

        private void Dirty()
        {
            slotPlaced = false;
        }

        // How far the health bar's right end has moved right of its original spot
        // (the Extend extra-health method) - the utility slot is moved along with it.
        private float barShift;

        internal void SetBarShift(float shift)
        {
            // Changes under 0.25 are ignored, so small float drift does not re-place the slot
            // every frame.
            if (Mathf.Abs(shift - barShift) < 0.25f) return;
            barShift = shift;
            slotPlaced = false;
        }
        private void PlaceSlot()
        {
            if (slot == null) return;
            // Measuring starts from the vanilla spot, and with the option off the slot simply
            // stays there.
            slot.localPosition = slotHomePos;
            if (!moveUtilitySlot.Value) { slotPlaced = true; return; }

            // Current left edge / vertical center of the slot icon (HUD space).
            RectTransform icon = slotFrame != null ? slotFrame : slot;
            // World corners are brought into HUD space. Taking min/max over all four makes the
            // result independent of corner order and rotation.
            Vector3[] c = new Vector3[4];
            icon.GetWorldCorners(c);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (Vector3 p in c)
            {
                Vector3 l = hudRect.InverseTransformPoint(p);
                minX = Mathf.Min(minX, l.x); maxX = Mathf.Max(maxX, l.x);
                minY = Mathf.Min(minY, l.y); maxY = Mathf.Max(maxY, l.y);
            }
            // slotPlaced stays false, so LateUpdate tries again.
            if (maxY - minY < 1f) return; // layout not computed yet, try again next frame

            // Example: a bar shift of 60 with no offset puts the left edge at 351.
            float targetLeft = SlotLeft + barShift + utilityOffsetX.Value;
            float targetCenterY = SlotCenterY + utilityOffsetY.Value;
            float dx = targetLeft - minX;
            float dy = targetCenterY - (minY + maxY) / 2f;

            // Move the slot so its left edge and center sit on the target.
            slot.localPosition += new Vector3(dx, dy, 0f);
            slotPlaced = true;
        }

        // The mic icon is a fixed overlay on the HUD near the stamina bar (the utility
        // slot is moved to the health bar's right end). Its size is set in PlaceMic.
        private void BuildMic()
        {
            LoadMicSprites();

            var go = new GameObject("LansaNix Mic", typeof(RectTransform));
            go.transform.SetParent(hudRect, false);
            micRect = (RectTransform)go.transform;
            // Anchored at the HUD's top-left, so the negative MicCenterY moves the icon down from
            // the top.
            micRect.anchorMin = micRect.anchorMax = new Vector2(0f, 1f);
            micRect.pivot = new Vector2(0f, 0.5f); // grows to the right so the bar's edge stays put
            micImage = go.AddComponent<Image>();
            micImage.raycastTarget = false;
            micImage.preserveAspect = true;
            micImage.enabled = false;
            PlaceMic();
        }

        // Cached load of a sprite (null if the file is missing).
        private Sprite GetSprite(string file)
        {
            if (!spriteCache.TryGetValue(file, out Sprite s)) { s = StatusPanel.LoadSprite(file, false); spriteCache[file] = s; }
            return s;
        }

        // The icon images for the chosen style (Mic_<style>.png + _Muted).
        private void LoadMicSprites()
        {
            // The enum name picks the file, e.g. TopGap loads Mic_TopGap.png and
            // Mic_TopGap_Muted.png.
            string style = micStyle.Value.ToString();
            micSprite = GetSprite("Mic_" + style + ".png");
            mutedSprite = GetSprite("Mic_" + style + "_Muted.png");
        }

        private void PlaceMic()
        {
            // Config callbacks can fire before BuildMic has run.
            if (micRect == null) return;
            float s = MicBaseSize * micSize.Value;
            micRect.sizeDelta = new Vector2(s, s);
            // The 0.5 vertical pivot makes this Y the icon's center.
            micRect.anchoredPosition = new Vector2(MicLeft + micOffsetX.Value, MicCenterY + micOffsetY.Value);
        }

        // The mic icon replaces the vanilla push-to-talk icon, so that one is kept
        // hidden on every frame while the mic icon is on, and gets the opacity it
        // first had back when the setting turns off.
        private void HideVanillaPTT()
        {
            // Looked up lazily because HUDManager may not exist yet at Create. The opacity is
            // recorded only when the icon is first found, before this code has changed it.
            if (vanillaPTT == null)
            {
                vanillaPTT = HUDManager.Instance != null ? HUDManager.Instance.PTTIcon : null;
                if (vanillaPTT == null) return;
                vanillaPTTAlpha = vanillaPTT.color.a;
            }
            Color c = vanillaPTT.color;
            float want = showMic.Value ? 0f : vanillaPTTAlpha;
            // Written only on a change, so the graphic is not dirtied every frame.
            if (c.a != want)
            {
                c.a = want;
                vanillaPTT.color = c;
            }
        }

        // What the mic icon should show for the player's own microphone right now.
        private enum MicState
        {
            Hidden,   // nothing to show
            Talking,  // mic on and being heard - mic icon
            Muted,    // mic turned off - red crossed-out icon
        }

        private MicState GetMicState()
        {
            // The game's own Mic Enabled setting.
            var settings = IngamePlayerSettings.Instance?.settings;
            // No game settings yet, so no icon.
            if (settings == null) return MicState.Hidden;

            // The muted icon does not depend on ShowMicIcon.
            if (!settings.micEnabled)
                return showMuted.Value ? MicState.Muted : MicState.Hidden;
            if (!showMic.Value) return MicState.Hidden; // mic icon turned off; muted icon picked up above

            var comms = StartOfRound.Instance != null ? StartOfRound.Instance.voiceChatModule : null;
            if (comms == null || !comms.enabled) return MicState.Hidden;
            // The hold is reset so the talking icon does not linger after unmuting.
            if (comms.IsMuted)
            {
                talkHold = 0f;
                return MicState.Hidden;
            }

            // Push to talk mode -> while the push to talk key is held
            if (settings.pushToTalk) return MicState.Talking;

            // Otherwise follow the game's own "hear you talk" detection.
            bool speaking = false;
            try
            {
                // A failed or empty lookup counts as not speaking.
                VoicePlayerState me = comms.FindPlayer(comms.LocalPlayerName);
                speaking = me != null && me.IsSpeaking;
            }
            catch { }
            // Keeps the icon up 0.3 s after speech stops, about 18 frames at 60 fps.
            if (speaking) talkHold = 0.3f; else talkHold -= Time.deltaTime;
            return talkHold > 0f ? MicState.Talking : MicState.Hidden;
        }

        private void LateUpdate()
        {
            if (!slotPlaced)
            {
                // Put the slot the first frame the HUD layout is computed. An error
                // here must not take the HUD down with it - give up on the slot.
                try { PlaceSlot(); }
                catch (Exception e)
                {
                    Plugin.Log("Utility slot: " + e.Message);
                    // Marked placed so a failing placement is not retried and logged every frame.
                    slotPlaced = true;
                }
            }
            if (slotKeyText != null)
            {
                bool want = !hideUtilityKey.Value;
                // Assigned only when it differs, so the component is not toggled every frame.
                if (slotKeyText.enabled != want) slotKeyText.enabled = want;
            }

            if (micImage == null) return;

            // Runs before the state check, so the vanilla icon stays hidden even while ours is
            // hidden.
            HideVanillaPTT();

            MicState state = MicState.Hidden;
            // Any exception leaves the state Hidden.
            try { state = GetMicState(); } catch { /* mic detection must never break the HUD */ }

            // Pick the icon for the state.
            Sprite sprite = null;
            Color color = talkingColor;
            switch (state)
            {
                case MicState.Talking: sprite = micSprite; break;
                case MicState.Muted:   sprite = mutedSprite; color = MutedColor; break;
            }

            // A missing sprite file also hides the icon instead of showing an Image with no
            // sprite.
            if (sprite == null)
            {
                micImage.enabled = false;
                return;
            }

            micImage.sprite = sprite;
            micImage.color = color;
            micImage.enabled = true;
        }
    }
}
