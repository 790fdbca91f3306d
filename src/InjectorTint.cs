using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;

namespace CustomHUD
{
    // Shows a non red tint on the stamina bar while the Productivity autoinjector effect
    // (Usual Scrap mod) is running.
    [HarmonyPatch(typeof(CustomHUD_Mono), "UpdateFromPlayer")]
    internal static class InjectorTint
    {
        private static bool checkedType;
        private static Type effectType;
        /// <summary>
        /// Static, so one fade level is shared by every HUD instance.
        /// </summary>
        private static float intensity; // 0..1 amount of the tint, faded in/out
        private static readonly Color InjectorColor = new Color(0f, 0.9f, 1f);
        private const float FadeInSpeed = 2f;   // per second, starts at once
        private const float FadeOutSpeed = 1f; // per second, wear-off when the effect ends

        // Runs after other UpdateFromPlayer postfixes that color the stamina bar,
        // so the fade keeps the current color as its base.
        [HarmonyPostfix, HarmonyPriority(Priority.Low)]
        [HarmonyAfter("Miles.TZPPlus")]
        private static void Postfix(CustomHUD_Mono __instance, PlayerControllerB player)
        {
            try
            {
                if (!checkedType)
                {
                    // Looked up once. If the type is not found, the postfix does nothing for the
                    // rest of the session.
                    checkedType = true;
                    effectType = Plugin.FindType("UsualScrap", "UsualScrap.Behaviors.Effects.ProductivityAutoinjectorEffect");
                }
                if (effectType == null || __instance.staminaBar == null) return;
                bool active = Plugin.injectorStaminaColor.Value
                    && player != null
                    && player.GetComponent(effectType) != null;
                // Fading in at 2 per second takes 0.5 s to reach full; fading out at 1 per second
                // takes 1 s.
                intensity = Mathf.MoveTowards(intensity, active ? 1f : 0f,
                    (active ? FadeInSpeed : FadeOutSpeed) * Time.deltaTime);
                // At zero the color set by earlier postfixes is left untouched.
                if (intensity <= 0f) return;
                // The tint leans toward the warning color by colorLerp, so the low-stamina warning
                // still shows through it.
                Color tint = Color.Lerp(InjectorColor, __instance.staminaWarnColor, __instance.colorLerp);
                __instance.staminaBar.color = Color.Lerp(__instance.staminaBar.color, tint, intensity);
            }
            catch { }
        }
    }
}
