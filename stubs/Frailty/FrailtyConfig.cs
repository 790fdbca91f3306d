// Stand-in for the Frailty mod's settings object: the two settings that the plug-in reads by
// reflection, bound in the mod's own settings file.
using BepInEx.Configuration;

namespace Frailty
{
    public class FrailtyConfig
    {
        public static FrailtyConfig Instance { get; private set; }
        public ConfigEntry<bool> LacerationOn { get; }
        public ConfigEntry<bool> UsualScrapCompat { get; }

        public FrailtyConfig(ConfigFile config)
        {
            LacerationOn = config.Bind("Injuries", "LacerationOn", false, "Lacerations turn into fatal bleeding, and bleeding stops healing.");
            UsualScrapCompat = config.Bind("Compatibility", "UsualScrapCompat", true, "Work together with UsualScrap's medical items.");
            Instance = this;
        }
    }
}
