using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CustomHUD
{
    /// <summary>
    /// Gives the stamina / weight numbers (and the battery, flashlight and head item
    /// percentages) the same outline as the control tips on the right side of the
    /// screen (HUDManager.controlTipLines): the HUD numbers are switched to the font
    /// and material of those tips.
    /// </summary>
    internal class HudOutline : MonoBehaviour
    {
        /// <summary>What the outline setting is set up like on this HUD instance right now (number texts switched or not).</summary>
        private bool applied;

        /// <summary>The next time the HUD number texts are checked.</summary>
        private float nextScan;

        private TMP_FontAsset vanillaFont;
        private Material vanillaMaterial;

        /// <summary>The newest HUD instance, so the setting change callback can reach it.</summary>
        private static HudOutline instance;

        /// <summary>
        /// Starts dirty so the first LateUpdate applies the setting.
        /// </summary>
        private bool dirty = true;

        public static void Create(GameObject hud)
        {
            // The newest HUD replaces the instance the setting callback marks dirty.
            instance = hud.AddComponent<HudOutline>();
        }

        public static void Bind(ConfigFile cfg)
        {
            Plugin.textOutline = cfg.Bind("General", "OutlineNumbers", false,
                "Outline the stamina / weight numbers and the battery, flashlight and head item % rows like the vanilla control tips on the right of the screen (same game font and outline).");
            Plugin.textOutline.SettingChanged += (_, _) =>
            {
                if (instance != null) instance.dirty = true;
            };
        }

        private void LateUpdate()
        {
            // Texts are checked every 0.5 s of unscaled time, which keeps running when timeScale
            // is 0, or at once after a setting change. The periodic checks pick up number texts
            // created later.
            if (!dirty && Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;

            bool on = Plugin.textOutline.Value;
            // Off and nothing switched means nothing to undo.
            if (!on && !applied)
            {
                dirty = false;
                return;
            }
            try
            {
                // If the control tips are not ready, dirty stays set, so the next frame tries
                // again without waiting 0.5 s.
                if (on && vanillaFont == null && !FindVanilla()) return;
                // After a setting change every number text is redone. Periodic checks touch only
                // texts without a marker.
                Apply(on, dirty);
                applied = on;
                dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log("Outline: " + e.Message);
            }
        }

        private void Apply(bool on, bool force)
        {
            foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (!IsNumberText(text)) continue;

                // Remember the HUD's own font + material once.
                OutlineMarker mark = text.GetComponent<OutlineMarker>();
                if (!force && mark != null) continue;
                // The originals are captured only on the first visit, so they stay the HUD's own
                // font and material after switching.
                if (mark == null)
                {
                    mark = text.gameObject.AddComponent<OutlineMarker>();
                    mark.originalFont = text.font;
                    mark.originalMaterial = text.fontSharedMaterial;
                }

                if (on)
                {
                    // Same font + material pairing as the control tips.
                    if (text.font != vanillaFont) text.font = vanillaFont;
                    text.fontSharedMaterial = vanillaMaterial;
                }
                else
                {
                    // Back to the text's own font and material.
                    if (mark.originalFont != null && text.font != mark.originalFont) text.font = mark.originalFont;
                    text.fontSharedMaterial = mark.originalMaterial;
                }
                // The outline material changes the padding the text mesh needs, so it is
                // recomputed before the rebuild.
                text.UpdateMeshPadding();
                text.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Takes the font + material pair of the first usable vanilla control tip
        /// (HUDManager.controlTipLines).
        /// </summary>
        private bool FindVanilla()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.controlTipLines == null) return false;
            foreach (TextMeshProUGUI tip in hud.controlTipLines)
            {
                if (tip == null || tip.font == null || tip.fontSharedMaterial == null) continue;
                vanillaFont = tip.font;
                vanillaMaterial = tip.fontSharedMaterial;
                return true;
            }
            return false;
        }

        private static bool IsNumberText(TextMeshProUGUI text)
        {
            // Texts are matched by GameObject name only. A text with another name is never
            // switched.
            string name = text.name;
            return name == "StaminaInfo" || name == "CarryInfo" || name == "Battery"
                || name.StartsWith("BatteryStuf");
        }
    }

    /// <summary>Remembers a HUD number text's own settings while the outline setting has switched it.</summary>
    internal class OutlineMarker : MonoBehaviour
    {
        /// <summary>
        /// Kept on the text object itself, so it lasts across scans and switches.
        /// </summary>
        public TMP_FontAsset originalFont;
        public Material originalMaterial;
    }
}
