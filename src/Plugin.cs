using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace CustomHUD
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "LansaNix.CustomHUD";
        public const string NAME = "CustomHUD";
        public const string VERSION = "1.0.0";

        internal static ConfigEntry<bool> injectorStaminaColor;
        internal static ConfigEntry<bool> textOutline;

        private static Plugin instance;

        private void Awake()
        {
            instance = this;
            var harmony = new Harmony(GUID);

            // Every save of our file from here on goes through the ordered writer.
            ConfigTidy.Ours = Config;
            ConfigTidy.Order = new[] { "General", "Health and Stamina", "Utility slot", "Mic" };
            ConfigTidy.Patch(harmony);

            HudOutline.Bind(Config);
            HealthExtra.Bind(Config);
            HudExtras.Bind(Config);
            injectorStaminaColor = Config.Bind("Health and Stamina", "InjectorStaminaColor", true,
                "Tint the stamina bar while the Productivity autoinjector (Usual Scrap) is working.");

            // Settings saved under the old numbered sections go to the live section of the same name.
            ConfigTidy.MoveRenamed(Config, (bare, key) => bare, ConfigTidy.Numbered);

            harmony.PatchAll();
            Log(NAME + " " + VERSION + " loaded.");
        }

        internal static void Log(string message) => instance?.Logger.LogInfo(message);

        internal static void LogError(string message) => instance?.Logger.LogError(message);

        // The type from another mod's assembly, or null when that mod is not installed.
        internal static Type FindType(string assembly, string type)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == assembly)?.GetType(type);
        }

        [HarmonyPatch(typeof(HUDManager), "Start")]
        private static class HudStart
        {
            [HarmonyPostfix]
            private static void Postfix(HUDManager __instance) => CustomHUD_Mono.Create(__instance);
        }
    }
}
