/*
 * Runs the HUD plug-in on the host one Step at a time. Each Step takes space-separated words,
 * either inputs such as health=75 or frames=2 or settings written as Section:Key=value, and
 * returns text that describes the HUD. State carries from one Step to the next within a test, so
 * each check builds on the steps before it. The start tests write a settings file first and read
 * it back afterwards, and a few tests reach past Step to the plug-in's objects or to
 * Engine.RunFrame.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CustomHUD;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void SettingsFileHasBoxOrderDescriptionsAndTheOldValuesMoved()
        {
            // The file is written before the first Step, and its values are in force after that
            // Step. The numbered section names and the unknown fifth section are what must be
            // rewritten.
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsFile,
                "[1. General]\nOutlineNumbers = true\n[2. Health and Stamina]\nExtraHealthBar = LastPart\n" +
                "[3. Utility slot]\nOffsetX = 12\n[4. Mic]\nOffsetX = -3\n[5. Old]\nGone = 1\n");

            string shown = Step("frames=2");

            string file = File.ReadAllText(SettingsFile);
            // Sections come back without their number prefixes, in box order, and the unknown one
            // is gone.
            var sections = Regex.Matches(file, @"^\[(.*)\]", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "General", "Health and Stamina", "Utility slot", "Mic" }, sections);
            // Every setting under its section with its description.
            Assert.Equal(14, Regex.Matches(file, @"^## .*\n(## .*\n)*# Setting type: .*\n# Default value: .*\n(# .*\n)?\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("## Show a red crossed-out mic while your mic is turned off in the game settings.", file);
            Assert.DoesNotContain("Gone", file);
            Assert.True(Plugin.textOutline.Value);
            Assert.Equal(HealthExtra.BarOptions.LastPart, HealthExtra.barMode.Value);
            Assert.Equal(12f, HudExtras.utilityOffsetX.Value);
            Assert.Equal(-3f, HudExtras.micOffsetX.Value);
            // The moved OffsetX of 12 shifts the slot from its default x 291 to 303.
            Assert.Contains("slot x 303 y -138", shown);
        }

        [Fact]
        public void OldSettingsGoToTheOnlySectionWithTheKeyAndUnclearOnesStay()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsFile, "[7. Stuff]\nHideKeyText = false\nOffsetX = 4\n[Extras]\nOffsetY = 9\n");

            Step("");

            string file = File.ReadAllText(SettingsFile);
            // HideKeyText exists in one box only, so its false is moved there even though no box
            // is called Stuff.
            Assert.False(HudExtras.hideUtilityKey.Value);
            // OffsetX lives in two boxes and none is called Stuff: the numbered line goes; the
            // unnumbered section stays, after the boxes.
            Assert.Equal(0f, HudExtras.utilityOffsetX.Value);
            // The OffsetY of 9 in the unnumbered Extras section is not taken either, so the
            // default 0 remains.
            Assert.Equal(0f, HudExtras.utilityOffsetY.Value);
            Assert.DoesNotContain("[7. Stuff]", file);
            // Carriage returns are stripped so the check holds whatever line endings the file
            // gets.
            Assert.EndsWith("[Extras]\n\nOffsetY = 9\n\n", file.Replace("\r", ""));
        }
    }

    public class HealthTests : HostTest
    {
        [Fact]
        public void NumberAndBarFollowHealthAndNegativeExtraCountsAsNothing()
        {
            Assert.Contains("health 75 | 75 bar 0.750 w 271; green off", Step("health=75 frames=2"));
            // An extra of -5 leaves the text exactly as an extra of 0 would.
            Assert.Contains("health 75 | 75 bar 0.750 w 271; green off", Step("extra=-5"));
        }

        /// <summary>
        /// In SameLength the bar stands for 100, or for health plus extra when that is more: 60+30
        /// gives 0.600 and 0.300, while 80+50 gives 80/130 = 0.615 and 50/130 = 0.385. LastPart
        /// caps the total at 100 with the extra at the end, so 90+30 gives the extra 0.300 and
        /// health the 0.700 before it. The green x is about 20.3 + 271 × the health share, for
        /// example 20.3 + 271 × 0.600 ≈ 183, so the green part starts where health ends.
        /// </summary>
        [Theory]
        [InlineData("SameLength", 60, 30, "health 90 | 90 bar 0.600 w 271; green on 0.300 x 183")]
        [InlineData("SameLength", 80, 50, "health 130 | 130 bar 0.615 w 271; green on 0.385 x 187")]
        [InlineData("LastPart", 90, 30, "health 120 | 120 bar 0.700 w 271; green on 0.300 x 210")]
        public void ExtraHealthBarModes(string mode, int health, int extra, string expected)
        {
            Assert.Contains(expected, Step($"Health_and_Stamina:ExtraHealthBar={mode} health={health} extra={extra} frames=2"));
        }

        [Fact]
        public void ExtendMovesTheUtilitySlotAndBothGoBack()
        {
            Step("Health_and_Stamina:ExtraHealthBar=Extend frames=2");
            // Extend widens the bar by the total over 100: 271 × 130/100 ≈ 352. The green part
            // again starts where health ends, at 20.3 + 352 × 0.615 ≈ 237.
            Assert.Contains("w 352; green on 0.385 x 237", Step("health=80 extra=50 frames=2"));
            // The slot moves right by the added width: 291 + (352 − 271) = 372.
            Assert.Contains("slot x 372 y -138", Step(""));
            string back = Step("extra=0 frames=2");
            Assert.Contains("health 80 | 80 bar 0.800 w 271; green off", back);
            Assert.Contains("slot x 291 y -138", back);

            // The overlay is lost while the bar is widened: it comes back on the normal size.
            Step("extra=50 frames=2");
            // The green overlay image is picked from the HUD's images by its name, and its game
            // object is destroyed, so it compares equal to null from then on.
            UnityEngine.Object.Destroy(CustomHUD_Mono.instance.GetComponentsInChildren<Image>(true).First(i => i.name == "LansaNix ExtraHealth").gameObject);
            Assert.Contains("w 352; green on 0.385 x 237", Step(""));
            Assert.Contains("w 271; green off", Step("extra=0"));
        }

        [Fact]
        public void HealthPlusExtraNumber()
        {
            Assert.Contains("health 80 <size=70%>+50</size> | 80 <size=70%>+50</size>",
                Step("Health_and_Stamina:ExtraHealthNumber=HealthPlusExtra health=80 extra=50 frames=2"));
        }
    }

    public class StaminaTests : HostTest
    {
        [Fact]
        public void ArrowDownWhileSprintingUpWhileRestingFlatWhenFull()
        {
            Assert.Contains("stamina 100% bar 1.000", Step("frames=3"));
            // 0.953 shows as 95%. At the stub's drain of 0.1 a second this is about 0.47 seconds
            // of sprinting.
            Assert.Contains("stamina 95% ↓ bar 0.953", Step("sprinting=1 frames=29"));
            Assert.Contains("% ↑ bar", Step("sprinting=0 frames=30"));
        }

        [Fact]
        public void ReportedDeltaCountsInItsOwnFrameOnly()
        {
            Assert.Contains("↑", Step("meter=0.5 frames=3"));
            // A reported delta of -0.01 shows ↓ while the meter is regaining. With no delta in the
            // next Step the arrow is ↑ again, so the value does not linger.
            Assert.Contains("↓", Step("delta=-0.01 frames=2"));
            Assert.Contains("↑", Step("frames=2"));
        }

        [Fact]
        public void WarningColorAtLowStaminaAndBack()
        {
            // At 0.1 the bar turns to the warning colour (0.90, 0.10, 0.10), and 0.9 brings back
            // the normal (1.00, 0.53, 0.09). Forty frames leave time for any fade to finish.
            Assert.Contains(" (0.90, 0.10, 0.10, 1.00); weight", Step("meter=0.1 frames=40"));
            Assert.Contains(" (1.00, 0.53, 0.09, 1.00); weight", Step("meter=0.9 frames=40"));
        }

        [Fact]
        public void WeightInPounds()
        {
            // A carryWeight of 1.2 shows 21 lb, so the 1.0 base counts as no weight. A weight of
            // 0.5, below the base, shows 0 rather than a negative figure.
            Assert.Contains("weight 21 lb", Step("weight=1.2 frames=2"));
            Assert.Contains("weight 0 lb", Step("weight=0.5"));
        }

        [Fact]
        public void InjectorTintFadesInAndOutAndCanBeTurnedOff()
        {
            Step("frames=70");
            Assert.Contains("bar 1.000 (0.00, 0.90, 1.00, 1.00)", Step("injector=1 frames=30"));
            // Thirty frames after the injector ends, the colour sits about halfway between the
            // tint (0.00, 0.90, 1.00) and the normal colour. Thirty more frames finish the fade.
            Assert.Contains("bar 1.000 (0.50, 0.72, 0.55, 1.00)", Step("injector=0 frames=30"));
            Assert.Contains("bar 1.000 (1.00, 0.53, 0.09, 1.00)", Step("frames=30"));
            Assert.Contains("bar 1.000 (1.00, 0.53, 0.09, 1.00)", Step("Health_and_Stamina:InjectorStaminaColor=false injector=1 frames=30"));
        }
    }

    public class ExtrasTests : HostTest
    {
        [Fact]
        public void UtilitySlotNextToHealthBarWithOffsetsOrHome()
        {
            Assert.Contains("slot x 291 y -138 key hidden", Step("frames=2"));
            // Offsets add to the default spot: 291 + 10 = 301 and -138 − 5 = -143.
            Assert.Contains("slot x 301 y -143 key hidden", Step("Utility_slot:OffsetX=10 Utility_slot:OffsetY=-5"));
            Assert.Contains("slot x 380 y -20 key shown", Step("Utility_slot:NextToHealthBar=false Utility_slot:HideKeyText=false"));
        }

        [Fact]
        public void MicWhileTalking()
        {
            Step("frames=2");
            // The ptt figure is 0.00 while this icon is on and 1.00 once ShowMicIcon is off, which
            // tracks the game's own push-to-talk icon.
            Assert.Contains("mic Mic_Solid.png (1.00, 0.43, 0.00, 1.00) ptt 0.00", Step("ptt=1"));
            Assert.Contains("mic hidden", Step("muted=1"));
            Assert.Contains("mic Mic_Solid.png", Step("muted=0 ptt=0 speaking=1"));
            // The icon stays 10 frames after speaking stops and is gone by 20.
            Assert.Contains("mic Mic_Solid.png", Step("speaking=0 frames=10"));
            Assert.Contains("mic hidden", Step("frames=10"));
        }

        [Fact]
        public void MutedIconStyleAndTheVanillaIcon()
        {
            Step("frames=2");
            // mic=0 turns the microphone off in the game settings, which gives the red crossed-out
            // icon at 0.90 alpha.
            Assert.Contains("mic Mic_Solid_Muted.png (1.00, 0.22, 0.20, 0.90)", Step("mic=0"));
            Assert.Contains("mic Mic_FullGap_Muted.png", Step("Mic:IconStyle=FullGap"));
            Assert.Contains("mic hidden ptt 0.00", Step("Mic:ShowMutedIcon=false"));
            Assert.Contains("mic hidden ptt 1.00", Step("mic=1 ptt=1 Mic:ShowMicIcon=false"));
        }

        [Fact]
        public void OutlineSwitchesTheNumberFontsAndBack()
        {
            Assert.Contains("font LiberationSans SDF", Step("frames=2"));
            Assert.Contains("font ControlTips SDF", Step("General:OutlineNumbers=true"));
            Assert.Contains("font LiberationSans SDF", Step("General:OutlineNumbers=false"));
        }

        [Fact]
        public void FailingUpdateIsLoggedOnce()
        {
            Step("frames=2");
            CustomHUD_Mono hud = CustomHUD_Mono.instance;
            Image bar = hud.staminaBar;
            // With a null stamina bar every HUD update fails until the bar is put back.
            hud.staminaBar = null;
            TextWriter console = Console.Out;
            // The failure message reaches Console.Out, so a StringWriter in its place collects it.
            // Three failing frames must still give a single line.
            var log = new StringWriter();
            Console.SetOut(log);
            for (int i = 0; i < 3; i++) Engine.RunFrame(Host.FrameTime);
            Console.SetOut(console);
            hud.staminaBar = bar;
            Assert.Single(Regex.Matches(log.ToString(), "HUD update failed"));
        }
    }

    public class StatusTests : HostTest
    {
        [Fact]
        public void HandedInStatusShowsIsReplacedAndGoes()
        {
            Step("frames=2");
            Assert.Contains("status [Bleeding \"Mine\" 0:30]", Step("show=Bleeding:Mine"));
            // When two shows come in one Step, the later replaces the earlier.
            Assert.Contains("status [Bleeding \"B\" 0:30]", Step("show=Bleeding:A show=Bleeding:B"));
            Assert.Contains("status []", Step("show="));
        }

        [Fact]
        public void InjectorBuffComesAfterProblems()
        {
            Step("frames=2");
            // With no label the kind's name is used, and the injector buff follows the problem
            // with no time after it.
            Assert.Contains("status [Paralyze \"Paralyze\" 0:30, buff:Injector \"Productivity Auto-Injector\" ]", Step("injector=1 show=Paralyze"));
        }

        [Fact]
        public void HoverShowsStatusInfoTextsWithFrailtyWording()
        {
            Step("show=Bleeding frames=2");
            Assert.Contains("hover \"Bleeding / You're bleeding: your health doesn't regenerate and you leave a blood trail.\"", Step("show=Bleeding hover=1"));
            // Hover stays on from the previous Step. frailty=1 adds what stops the bleeding.
            Assert.Contains("blood trail. A Bandage or First Aid Kit stops it.\"", Step("show=Bleeding frailty=1"));
            Assert.Contains("you can't heal except with a Bandage", Step("show=Bleeding laceration=1"));
            Assert.Contains("hover \"\"", Step("show=Bleeding hover=0"));
        }
    }
}
