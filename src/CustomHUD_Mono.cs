using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CustomHUD
{
    /// <summary>
    /// The HUD: health bar with its numbers, stamina bar with its number and change arrow, and the
    /// carried weight. Anchored and pivoted at its top-left, so HUD coordinates run right and down.
    /// </summary>
    public class CustomHUD_Mono : MonoBehaviour
    {
        public static CustomHUD_Mono instance;

        public Image healthBar;
        public TextMeshProUGUI healthText;
        public TextMeshProUGUI healthText2;
        public Image staminaBar;
        public TextMeshProUGUI staminaText;
        public TextMeshProUGUI carryText;

        public Color staminaColor = new Color(1f, 0.53f, 0.09f);
        public Color staminaWarnColor = new Color(0.9f, 0.1f, 0.1f);
        /// <summary>0..1 how far the stamina bar has turned to the warning color.</summary>
        public float colorLerp;

        // Below this the stamina bar turns to the warning color, at WarnSpeed a second.
        private const float LowStamina = 0.3f;
        private const float WarnSpeed = 2f;
        // A change rate smaller than this shows no arrow.
        private const float FlatRate = 0.001f;

        private static readonly Color TextColor = new Color(1f, 0.43f, 0f);

        // Built by the HUDManager.Start postfix, under the game's HUD.
        internal static void Create(HUDManager hudManager)
        {
            var hud = new GameObject("CustomHUD", typeof(RectTransform));
            var rect = (RectTransform)hud.transform;
            rect.SetParent(hudManager.HUDContainer.transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(400f, 200f);
            rect.anchoredPosition = new Vector2(0f, 0f);

            var mono = hud.AddComponent<CustomHUD_Mono>();
            instance = mono;
            mono.Build();

            HudExtras.Create(hud, hudManager, mono);
            HudOutline.Create(hud);
            StatusPanel.Create(hud);
        }

        private void Build()
        {
            // Right ends: health bar at x 291, y -138; stamina bar at x 277, y -84.
            healthBar = Bar("HealthBar", new Vector2(20f, -138f), new Vector2(271f, 16f), new Color(0.8f, 0.1f, 0.1f));
            healthText2 = Text("HealthInfoShadow", new Vector2(21f, -117f), new Color(0f, 0f, 0f, 0.6f));
            healthText = Text("HealthInfo", new Vector2(20f, -116f), Color.white);
            staminaBar = Bar("StaminaBar", new Vector2(20f, -84f), new Vector2(257f, 10f), staminaColor);
            staminaText = Text("StaminaInfo", new Vector2(20f, -66f), TextColor);
            carryText = Text("CarryInfo", new Vector2(20f, -40f), TextColor);
        }

        private RectTransform Place(string name, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(transform, false);
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = position;
            return r;
        }

        // A bar filled horizontally from the left.
        private Image Bar(string name, Vector2 position, Vector2 size, Color color)
        {
            var image = Place(name, position, size).gameObject.AddComponent<Image>();
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Horizontal;
            image.fillOrigin = 0;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private TextMeshProUGUI Text(string name, Vector2 position, Color color)
        {
            var text = Place(name, position, new Vector2(160f, 20f)).gameObject.AddComponent<TextMeshProUGUI>();
            text.color = color;
            text.raycastTarget = false;
            return text;
        }

        public void UpdateFromPlayer(PlayerControllerB player)
        {
            HealthExtra.Apply(this, player.health);

            // Stamina: the measured rate is fresh while it is from this frame or the one before,
            // because this runs before the measuring postfix.
            float meter = player.sprintMeter;
            staminaBar.fillAmount = meter;
            string arrow = "";
            if (StaminaRate.LastFrame >= Time.frameCount - 1 && Mathf.Abs(StaminaRate.Last) >= FlatRate)
                arrow = StaminaRate.Last > 0f ? " ↑" : " ↓";
            staminaText.text = Mathf.RoundToInt(meter * 100f) + "%" + arrow;

            colorLerp = Mathf.MoveTowards(colorLerp, meter < LowStamina ? 1f : 0f, WarnSpeed * Time.deltaTime);
            staminaBar.color = Color.Lerp(staminaColor, staminaWarnColor, colorLerp);

            // The weight the way the game counts it: the part over 1, times 105.
            carryText.text = Mathf.RoundToInt(Mathf.Max(0f, player.carryWeight - 1f) * 105f) + " lb";
        }
    }
}
