/*
 * Harmony patches on PlayerControllerB.LateUpdate feed the HUD. One prefix hands the owning player
 * to CustomHUD_Mono.instance.UpdateFromPlayer every frame and logs each distinct exception only
 * once. A second prefix and postfix pair saves sprintMeter before LateUpdate runs. For the local,
 * living, controlled player, it then turns the change plus any deltas reported in the same frame
 * into a per-second rate, stored in Last with the frame in LastFrame. A small reflection extension
 * reads private instance fields by name.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CustomHUD
{
    [HarmonyPatch(typeof(PlayerControllerB))]
    public static class PlayerPatches
    {
        // One error per distinct failure, shown once instead of every frame.
        private static readonly HashSet<string> loggedErrors = new HashSet<string>();

        [HarmonyPrefix]
        [HarmonyPatch("LateUpdate")]
        private static void LateUpdate_Prefix(PlayerControllerB __instance)
        {
            // Update from the owner's perspective.
            if (!__instance.IsOwner || (__instance.IsServer && !__instance.isHostPlayerObject)) return;

            if (CustomHUD_Mono.instance == null) return;

            try
            {
                CustomHUD_Mono.instance.UpdateFromPlayer(__instance);
            }
            catch (Exception e)
            {
                // Log each distinct failure only the first time it happens.
                string key = e.GetType().Name + e.StackTrace;
                // HashSet.Add returns false for a key already present, so a repeat of the same
                // exception type with the same stack trace is not logged again; the set is never
                // cleared.
                if (loggedErrors.Add(key))
                    Plugin.LogError("Evrivex's HUD update failed (shown once, further ones hidden): " + e);
            }
        }
    }

    /// <summary>
    /// Live stamina change-rate (per second), measured by wrapping the vanilla
    /// LateUpdate. Positive while regaining, negative while draining.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    internal static class StaminaRate
    {
        // Deltas reported by other mods during a frame are accumulated and added
        // back in the postfix.
        internal static float Last;
        internal static int LastFrame = -100;
        private static float extra;
        private static int extraFrame = -100;

        internal static void Report(float delta)
        {
            // The first report in a new frame drops the previous frame's sum, so reports of -0.1
            // and -0.05 in one frame add up to -0.15.
            if (extraFrame != UnityEngine.Time.frameCount)
            {
                extra = 0.0f;
                extraFrame = UnityEngine.Time.frameCount;
            }
            extra += delta;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Before(PlayerControllerB __instance, out float __state)
        {
            // Runs first among prefixes, and __state carries the meter value to the postfix.
            __state = __instance.sprintMeter;
        }

        /// <summary>
        /// Runs last among postfixes, so changes made by other postfixes are included in the
        /// measured difference.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void After(PlayerControllerB __instance, float __state)
        {
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                if (gnm == null || __instance != gnm.localPlayerController || !__instance.IsOwner
                    || __instance.isPlayerDead || !__instance.isPlayerControlled)
                {
                    return;
                }

                // Avoids dividing by a zero frame time.
                if (UnityEngine.Time.deltaTime <= 0.0f) return;

                // Example: the meter goes from 0.50 to 0.49 with -0.02 reported and deltaTime
                // 0.02, giving (0.49 - 0.50 - 0.02) / 0.02 = -1.5 per second.
                float reported = (extraFrame == UnityEngine.Time.frameCount) ? extra : 0.0f;
                Last = (__instance.sprintMeter - __state + reported)
                    / UnityEngine.Time.deltaTime;
                LastFrame = UnityEngine.Time.frameCount;
            }
            catch { }
        }
    }

    internal static class ReflectionUtils
    {
        public static T GetPrivateField<T>(this object obj, string field)
        {
            Type type = obj.GetType();
            // Only fields declared on the runtime type are found; an unknown name leaves fieldInfo
            // null, and a wrong T fails the cast, so both throw.
            FieldInfo fieldInfo = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            return (T)fieldInfo.GetValue(obj);
        }
    }
}
