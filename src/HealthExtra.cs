using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace CustomHUD
{
    /// <summary>
    /// All state here is static and belongs to one HUD at a time; a different CustomHUD_Mono passed
    /// to Apply makes Setup build a fresh overlay for it.
    /// </summary>
    internal static class HealthExtra
    {
        // Extra-health bar options (shown by e.g. FrailtyMedical's Racing Heart).
        internal enum BarOptions
        {
            /// <summary>Bar keeps its length: your health, then the extra added after it. Over 100 total the whole bar is split red:green by health and extra.</summary>
            SameLength,
            /// <summary>Bar keeps its length and the green is always the last part of it (the red can look smaller than your real health).</summary>
            LastPart,
            /// <summary>Bar grows past its normal end by the extra (the utility slot next to it moves along).</summary>
            Extend,
        }
        internal enum NumberOptions
        {
            /// <summary>One number: health + extra.</summary>
            Total,
            /// <summary>Your health with a small "+extra" next to it.</summary>
            HealthPlusExtra,
        }

        internal static ConfigEntry<BarOptions> barMode;
        internal static ConfigEntry<NumberOptions> numberMode;

        // Current extra health.
        internal static float Extra;

        private static CustomHUD_Mono owner;
        private static Image green;
        private static RectTransform redRect;
        private static RectTransform greenRect;
        /// <summary>
        /// baseSize, basePos and baseWidth are only captured while the bar is not grown, so they
        /// always hold the unextended layout that the Extend method scales from.
        /// </summary>
        private static Vector2 baseSize;
        private static Vector2 basePos;
        private static float baseWidth;
        private static Color text1Color, text2Color;
        /// <summary>
        /// Value of Extra at the previous Apply, used only to report whether the amount changed.
        /// </summary>
        private static float lastExtra;
        /// <summary>
        /// True while the Extend method has the health bar widened; the frame that clears it
        /// restores the base size and position.
        /// </summary>
        private static bool extended;

        internal static void Bind(ConfigFile config)
        {
            barMode = config.Bind("Health and Stamina", "ExtraHealthBar", BarOptions.SameLength,
                "How extra health (e.g. FrailtyMedical's Racing Heart) shows on the health bar.\n" +
                "SameLength - the bar keeps its length: your health in red, the extra in green right after it; over 100 in total the whole bar is split red : green by health : extra.\n" +
                "LastPart - the bar keeps its length and the green is always the last part of it (the red can look smaller than your real health).\n" +
                "Extend - the bar grows past its normal end by the extra (the utility slot next to it moves along).");
            numberMode = config.Bind("Health and Stamina", "ExtraHealthNumber", NumberOptions.Total,
                "How the health number shows extra health.\n" +
                "Total - health + extra (e.g. 130).\n" +
                "HealthPlusExtra - your health with a small +extra (e.g. 80 +50).");
        }

        // The HUD instance was rebuilt: start the overlay over from scratch and
        // re-read the text colors.
        private static void Setup(CustomHUD_Mono hud)
        {
            // A rebuilt HUD starts unextended, so the next Draw re-reads the base size and
            // position from the new bar. The same HUD keeps its widened bar and base values.
            if (owner != hud) extended = false;
            owner = hud;
            Image src = hud.healthBar;
            redRect = src.rectTransform;
            text1Color = hud.healthText != null ? hud.healthText.color : Color.white;
            text2Color = hud.healthText2 != null ? hud.healthText2.color : Color.white;

            // Green overlay = a copy of the health bar (same sprite, material and fill
            // setup) in the same parent as the health bar.
            GameObject overlay = new GameObject("LansaNix ExtraHealth", typeof(RectTransform));
            overlay.layer = src.gameObject.layer;
            greenRect = (RectTransform)overlay.transform;
            greenRect.SetParent(redRect.parent, false);
            // Taking the health bar's index pushes the bar one place later, so the bar renders
            // after (on top of) the overlay.
            greenRect.SetSiblingIndex(redRect.GetSiblingIndex());
            CopyRect(redRect, greenRect);
            green = overlay.AddComponent<Image>();
            green.sprite = src.sprite;
            green.material = src.material;
            // Filled, so fillAmount crops the overlay the same way it crops the bar.
            green.type = Image.Type.Filled;
            green.fillMethod = src.fillMethod;
            green.fillOrigin = src.fillOrigin;
            green.preserveAspect = src.preserveAspect;
            // Keeps the overlay from catching UI clicks.
            green.raycastTarget = false;
            green.color = Green;
            green.fillAmount = 0f;
            // Stays hidden until Draw finds rounded extra health above zero.
            green.enabled = false;
        }

        private static void CopyRect(RectTransform from, RectTransform to)
        {
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.sizeDelta = from.sizeDelta;
            to.anchoredPosition = from.anchoredPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
        }

        /// <summary>
        /// Draws the extra health (green) on top of the health bar and sets the health
        /// numbers. Returns true if the extra-health amount changed this frame.
        /// </summary>
        internal static bool Apply(CustomHUD_Mono hud, int health)
        {
            float extra = Extra;
            // The 0.01 threshold keeps float noise from counting as a change. lastExtra is updated
            // before the try, so a failing frame still reports a change only once.
            bool changed = Mathf.Abs(extra - lastExtra) > 0.01f;
            lastExtra = extra;
            try
            {
                // The overlay is also rebuilt when its Image was destroyed while the same HUD
                // stayed.
                if (owner != hud || green == null) Setup(hud);
                Draw(hud, health, extra);
            }
            catch (Exception e)
            {
                Plugin.LogError("Extra health bar: " + e);
                // Fall back to vanilla health display.
                Extra = 0f;
                // Plain health on the unextended scale, e.g. 75 health gives a fill of 0.75.
                hud.healthBar.fillAmount = health / 100f;
                SetText(hud, health.ToString(), false);
            }
            return changed;
        }

        private static void Draw(CustomHUD_Mono hud, int health, float extra)
        {
            // Bar and number both use the rounded value, so 0.4 extra shows nothing and 0.6 shows
            // as 1.
            int shownExtra = Mathf.RoundToInt(extra);
            var redImage = hud.healthBar;

            // Red part of the bar (= your health) and green part (= your health + extra),
            // both as 0..1 positions along the bar.
            float h = Mathf.Max(0, health);
            // Negative health is treated as 0 so no fill goes below 0.
            float redFill = h / 100f;
            float greenFill = 0f;
            bool greenIsLastPart = false;
            float barWidthScale = 1f;
            if (shownExtra > 0)
            {
                switch (barMode.Value)
                {
                    case BarOptions.SameLength:
                        if (h + shownExtra <= 100f)
                        {
                            // Totals up to 100: red = health, green right after it.
                            redFill = h / 100f;
                            // Example: 60 health + 30 extra gives red up to 0.6 and green from 0.6
                            // to 0.9.
                            greenFill = (h + shownExtra) / 100f;
                        }
                        else
                        {
                            // Over 100: the whole bar shows the split red : green.
                            redFill = h / (h + shownExtra);
                            // Example: 80 health + 50 extra gives red 80/130 ≈ 0.615, and green
                            // fills the rest to 1.
                            greenFill = 1f;
                        }
                        break;
                    case BarOptions.LastPart:
                        // Same size, but the green is always the last part of the bar.
                        greenFill = Mathf.Min(1f, shownExtra / 100f);
                        // Example: 90 health + 30 extra puts green on 0.7..1 and caps red at 0.7.
                        // Extra of 100 or more makes the whole bar green with no red.
                        redFill = Mathf.Min(h / 100f, 1f - greenFill);
                        greenIsLastPart = true;
                        break;
                    case BarOptions.Extend:
                        // The bar grows past its normal end (Extend method). The left
                        // end stays put; the utility slot next to the bar is moved
                        // along (see HudExtras).
                        barWidthScale = Mathf.Max(1f, (h + shownExtra) / 100f);
                        // Example: 80 + 50 gives a scale of 1.3, red 0.8/1.3 ≈ 0.615 and green to
                        // 1. A total of 100 or less keeps the scale at 1 and matches SameLength.
                        redFill = (h / 100f) / barWidthScale;
                        greenFill = ((h + shownExtra) / 100f) / barWidthScale;
                        break;
                }
            }

            // Grow the bar to the right for the Extend method, back when it ends.
            if (!extended) { baseSize = redRect.sizeDelta; basePos = redRect.anchoredPosition; baseWidth = redRect.rect.width; }
            // Also runs once after extension ends (extended still true, scale 1), so the size and
            // position go back to base and the slot shift drops to 0.
            if (barWidthScale > 1.0001f || extended)
            {
                // Example: a base width of 200 at scale 1.3 adds 60.
                float addedLocal = baseWidth * (barWidthScale - 1f);
                redRect.sizeDelta = new Vector2(baseSize.x + addedLocal, baseSize.y);
                // sizeDelta grows around the pivot. Moving by pivot.x of the added width keeps the
                // left end fixed, e.g. pivot 0.5 and 60 added moves the bar 30.
                redRect.anchoredPosition = new Vector2(basePos.x + redRect.pivot.x * addedLocal, basePos.y);
                // Cleared once the scale is back to 1, so the next frame captures the base values
                // again.
                extended = barWidthScale > 1.0001f;
                // Screen-space shift of the bar's right end, so HudExtras moves the
                // utility slot next to it.
                float addedScreen = addedLocal * redRect.lossyScale.x / Mathf.Max(0.0001f, HudScaleX());
                // The shift is converted to HUD units through the ratio of the two world scales.
                // It is 0 once the bar is back to normal, so the slot returns.
                if (HudExtras.instance != null) HudExtras.instance.SetBarShift(extended ? addedScreen : 0f);
            }

            redImage.fillAmount = redFill;
            green.enabled = shownExtra > 0;
            float from = greenIsLastPart ? (1f - greenFill) : redFill;
            float to = greenIsLastPart ? 1f : greenFill;
            // The Max keeps the green span from going negative when from is past to.
            PlaceGreen(Mathf.Clamp01(from), Mathf.Clamp01(Mathf.Max(from, to)), redImage.fillOrigin);

            // Health numbers.
            if (shownExtra <= 0) { SetText(hud, health.ToString(), false); return; }
            // Example: 80 health + 50 extra shows 130.
            if (numberMode.Value == NumberOptions.Total) { SetText(hud, (health + shownExtra).ToString(), false); return; }
            // TextMeshPro's size tag draws the "+50" at 70% of the number's size.
            SetText(hud, string.Format("{0} <size=70%>+{1}</size>", health, shownExtra), false);
        }

        // Lines the green overlay up with the right part of the health bar, inset by
        // the sprite's padding.
        private static void PlaceGreen(float from, float to, int origin)
        {
            // Re-copied every frame so the overlay follows the bar's current size and position,
            // including the Extend width. This also drops the previous frame's offset, which the
            // += below would otherwise add to.
            CopyRect(redRect, greenRect);
            Rect r = redRect.rect;
            float left = 0f, right = 0f;
            var sprite = SpriteOf(green);
            if (sprite != null && sprite.rect.width > 0f)
            {
                // The padding is left, bottom, right, top in sprite pixels. x and z are scaled to
                // the rect's width so the green spans only the sprite's visible band.
                Vector4 b = DataUtility.GetPadding(sprite);
                left = r.width * b.x / sprite.rect.width;
                right = r.width * b.z / sprite.rect.width;
            }
            float band = Mathf.Max(0f, r.width - left - right);
            // For a bar filled from origin 0, the overlay slides left so its right end sits at
            // "to", then fills back from its right end by to - from. Example: band 200, 0.6..0.9
            // slides 20 left and fills 0.3.
            bool rightStart = origin == 0;
            float dx = (1f - to) * band * redRect.localScale.x;
            greenRect.anchoredPosition += new Vector2(rightStart ? -dx : dx, 0f);
            green.fillOrigin = rightStart ? 1 : 0;
            green.fillAmount = Mathf.Clamp01(to - from);
        }

        private static Sprite SpriteOf(Image i)
        {
            if (i != null) return i.sprite;
            return null;
        }

        // World scale between the HUD root (screen pixels) and the overlay's own
        // anchoredPosition values - needed when the bar grows (Extend method).
        private static float HudScaleX()
        {
            // Falls back to 1 when there is no owner.
            RectTransform root = owner != null ? owner.transform as RectTransform : null;
            return root != null ? root.lossyScale.x : 1f;
        }

        // Color of the extra health; green text keeps the original text's alpha.
        private static readonly Color Green = new Color(0.35f, 1f, 0.45f);

        /// <summary>
        /// Writes the same text to both labels and restores the colors read in Setup.
        /// </summary>
        private static void SetText(CustomHUD_Mono hud, string text, bool greenText)
        {
            if (hud.healthText != null)
            {
                hud.healthText.text = text;
                hud.healthText.color = greenText ? new Color(Green.r, Green.g, Green.b, text1Color.a) : text1Color;
            }
            if (hud.healthText2 != null)
            {
                hud.healthText2.text = text;
                hud.healthText2.color = greenText ? new Color(Green.r, Green.g, Green.b, text2Color.a) : text2Color;
            }
        }
    }
}
