using UnityEngine;

namespace CustomHUD
{
    /// <summary>
    /// Public API so other mods can put their own icons in the status panel.
    /// </summary>
    public static class StatusApi
    {
        public const int Version = 2;

        /// <summary>True once the status panel exists.</summary>
        public static bool Available => StatusPanel.instance != null;

        /// <summary>Show (or refresh) a status. key names the status; re-calling with the
        /// same key replaces it instead of adding a second one. frameColor tints the icon
        /// border. isBuff false marks a problem.</summary>
        public static void Show(string key, Sprite icon, bool isBuff,
            Color frameColor, string timer, Color timerColor, string title, string description)
        {
            // A null or empty key does nothing, so every stored status has a usable key.
            if (string.IsNullOrEmpty(key)) return;
            // The indexer overwrites an existing entry with the same key, so repeated calls never
            // stack duplicates.
            StatusPanel.pendingExternal[key] = new StatusPanel.External
            {
                icon = icon, isBuff = isBuff, frameColor = frameColor,
                timer = timer, timerColor = timerColor, title = title, description = description
            };
        }

        /// <summary>Adds flat health on top (shield). Negative amounts count as 0.</summary>
        public static void SetExtraHealth(float amount)
        {
            // Example: -5 stores 0 and 12.5 stores 12.5.
            HealthExtra.Extra = Mathf.Max(0f, amount);
        }

        /// <summary>Report a stamina delta you applied (drain negative), so the change
        /// arrow shows the right direction. Reports accumulate and are cleared every
        /// frame, so a stale value never lingers.</summary>
        public static void ReportStaminaDelta(float delta)
        {
            // Drains are negative and gains positive, the same sign the measured rate uses.
            StaminaRate.Report(delta);
        }
    }
}
