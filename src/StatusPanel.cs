/*
 * Shows a row of status icons on the HUD and a hover text for the icon under the pointer. Other
 * mods call StatusApi during the frame, which fills pendingExternal. LateUpdate takes that
 * snapshot, empties it and adds the injector buff when the local player has that effect. It then
 * sorts problems ahead of buffs and grows or shrinks the icon list to match. StatusIcon objects
 * fill themselves from each status, falling back to StatusInfo texts. They report pointer enter
 * and exit back to the panel, which turns the hovered icon into the hover text on the next
 * LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CustomHUD
{
    /// <summary>
    /// One icon per status under the HUD: the player's own buffs and the statuses other mods hand
    /// in through StatusApi, problems first. Hovering an icon shows its title and description.
    /// </summary>
    public class StatusPanel : MonoBehaviour
    {
        /// <summary>
        /// What a mod hands in for one status. A frame color with zero alpha, or an empty title,
        /// lets StatusIcon.Show take defaults from StatusInfo.
        /// </summary>
        public class External
        {
            public Sprite icon;
            public bool isBuff;
            public Color frameColor;
            public string timer;
            public Color timerColor;
            public string title;
            public string description;
        }

        /// <summary>
        /// Set once by Create; other code reaches the panel and its icons through it.
        /// </summary>
        public static StatusPanel instance;

        /// <summary>What the mods showed since the last frame, by key. StatusApi has no Hide: a
        /// status stays only while its mod keeps showing it.</summary>
        internal static readonly Dictionary<string, External> pendingExternal = new Dictionary<string, External>();

        private const string InjectorKey = "buff:Injector";
        /// <summary>
        /// Icons sit IconSize + IconGap = 38 units apart from the panel's left edge.
        /// </summary>
        internal const float IconSize = 32f, IconGap = 6f;

        /// <summary>
        /// Set after the first lookup, so the type is searched for only once even when the search
        /// finds nothing.
        /// </summary>
        private static bool checkedType;
        private static Type injectorType;

        private readonly List<StatusIcon> icons = new List<StatusIcon>();
        private TextMeshProUGUI hoverText;
        private Sprite injectorSprite;
        /// <summary>
        /// Written only by StatusIcon's pointer handlers and cleared when that icon is destroyed.
        /// </summary>
        internal StatusIcon hovered;

        internal static void Create(GameObject hud)
        {
            var go = new GameObject("StatusPanel", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(hud.transform, false);
            // Anchored at the HUD's top-left corner, 20 units right and 160 down, one icon high.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(20f, -160f);
            rect.sizeDelta = new Vector2(300f, IconSize);

            instance = go.AddComponent<StatusPanel>();
            instance.injectorSprite = LoadSprite("Injector.png", true);
            var hover = new GameObject("HoverText", typeof(RectTransform));
            ((RectTransform)hover.transform).SetParent(rect, false);
            instance.hoverText = hover.AddComponent<TextMeshProUGUI>();
            // The hover text takes no pointer events, so it cannot steal the hover from the icons
            // beneath it.
            instance.hoverText.raycastTarget = false;
            instance.hoverText.enabled = false;
        }

        /// <summary>A sprite from a PNG beside the plug-in's dll, or null when the file is missing.</summary>
        internal static Sprite LoadSprite(string file, bool logMissing)
        {
            // A null assembly directory becomes "", which resolves the file against the current
            // directory.
            string path = Path.Combine(Path.GetDirectoryName(typeof(StatusPanel).Assembly.Location) ?? "", file);
            if (!File.Exists(path))
            {
                if (logMissing) Plugin.Log("Missing icon " + file);
                return null;
            }
            // The 2x2 size is only a start; LoadImage resizes the texture to the PNG's own size.
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = file;
            return sprite;
        }

        private void LateUpdate()
        {
            // Takes a snapshot and clears it, so each frame shows only what mods showed since the
            // previous LateUpdate.
            var shown = pendingExternal.Select(x => (key: x.Key, status: x.Value)).ToList();
            pendingExternal.Clear();

            if (InjectorOn())
                shown.Add((InjectorKey, new External { icon = injectorSprite, isBuff = true, timerColor = Color.white }));

            // Problems first; otherwise in the order they came.
            shown = shown.OrderBy(x => x.status.isBuff).ToList();
            // Surplus icons go from the end. hovered is cleared with them so the hover text never
            // reads a destroyed icon.
            while (icons.Count > shown.Count)
            {
                StatusIcon last = icons[icons.Count - 1];
                if (hovered == last) hovered = null;
                Destroy(last.gameObject);
                icons.RemoveAt(icons.Count - 1);
            }
            while (icons.Count < shown.Count) icons.Add(StatusIcon.Create(this, icons.Count));
            for (int i = 0; i < shown.Count; i++) icons[i].Show(shown[i].key, shown[i].status);

            hoverText.enabled = hovered != null;
            hoverText.text = hovered != null ? hovered.title + "\n" + hovered.description : "";
        }

        // The injector effect on the local player, looked up the way InjectorTint does.
        private static bool InjectorOn()
        {
            if (!checkedType)
            {
                checkedType = true;
                injectorType = Plugin.FindType("UsualScrap", "UsualScrap.Behaviors.Effects.ProductivityAutoinjectorEffect");
            }
            // Returns false when there is no network manager or local player yet, rather than
            // failing.
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            return injectorType != null && player != null && player.GetComponent(injectorType) != null;
        }
    }

    /// <summary>One status icon: frame, picture and timer, with the texts its hover shows.</summary>
    internal class StatusIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal string key, title, description;
        private StatusPanel panel;
        private Image frame, picture;
        private TextMeshProUGUI timer;

        internal static StatusIcon Create(StatusPanel panel, int index)
        {
            var go = new GameObject("Status", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(panel.transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(StatusPanel.IconSize, StatusPanel.IconSize);
            // Index 2 gives x = 2 × 38 = 76.
            rect.anchoredPosition = new Vector2(index * (StatusPanel.IconSize + StatusPanel.IconGap), 0f);

            var icon = go.AddComponent<StatusIcon>();
            icon.panel = panel;
            // The frame on the icon's root is its only pointer target; the picture and timer turn
            // theirs off.
            icon.frame = go.AddComponent<Image>();
            icon.picture = Child(rect, "Icon").AddComponent<Image>();
            icon.picture.raycastTarget = false;
            icon.timer = Child(rect, "Timer").AddComponent<TextMeshProUGUI>();
            icon.timer.raycastTarget = false;
            return icon;
        }

        private static GameObject Child(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            ((RectTransform)go.transform).SetParent(parent, false);
            return go;
        }

        // Titles and texts come from StatusInfo where the status brings none.
        internal void Show(string statusKey, StatusPanel.External status)
        {
            key = statusKey;
            title = status.title;
            description = status.description;
            Color frameColor = status.frameColor;
            // The fallback runs only when there is no title. A status with a title but no
            // description keeps an empty description, and its frame color is used even at zero
            // alpha.
            if (string.IsNullOrEmpty(title))
            {
                StatusInfo.TryGet(statusKey, out title, out string body, out Color color);
                if (string.IsNullOrEmpty(description)) description = body;
                if (status.frameColor.a <= 0f) frameColor = color;
            }
            // The object is renamed to the key, which keeps the name in step with a reused icon's
            // current status.
            gameObject.name = statusKey;
            frame.color = frameColor;
            picture.sprite = status.icon;
            picture.enabled = status.icon != null;
            timer.text = status.timer ?? "";
            timer.color = status.timerColor;
        }

        public void OnPointerEnter(PointerEventData eventData) => panel.hovered = this;

        /// <summary>
        /// An exit clears the hover only if this icon still holds it, so a late exit cannot wipe a
        /// hover another icon has already taken.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (panel.hovered == this) panel.hovered = null;
        }
    }
}
