using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SprayPaint.Tests.GtfoGame;

namespace SprayPaint.Tests
{
    /// <summary>
    /// The F7 menu over the decal factory (issue 4, job 5), driven through stubs/GtfoHost: the received
    /// grid, the palette, presets, the Look tab's static brightness and gamma, language, rebind and reset.
    /// </summary>
    public class SprayMenuTests
    {
        private static string Cfg(string game)
        {
            return File.ReadAllText(Config(game));
        }

        /// <summary>A game folder with wide.png in Sprays/ and a .cfg (BC7 off, so textures stay RGBA).</summary>
        private static string Game(string cfg)
        {
            return GtfoGame.Game("[Paint]\nDebugLog = true\nStaticUseBC7 = false\nAvoidOverlap = false\nImageFile = wide.png\n" + cfg, "wide.png");
        }

        /// <summary>Runs the host; words of the script are commands, "~" stands for "wait 3".</summary>
        private static string Run(string game, string script)
        {
            return HostProcess.Run("GtfoHost", string.Join("\n", script.Split(' ').Select(w => w == "~" ? "wait 3" : w.Replace('_', ' '))), "--game", game);
        }

        private static string[] Placed(string log)
        {
            return Regex.Matches(log, @"decal placed (.*) up=.* color=(\w+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
        }

        /// <summary>
        /// Image tab's fourth row opens Sprays/Received with previews and the sender's note; Y sprays that
        /// image. The Color tab turns solid colour on, and its palette's Y sets the colour of the next spray.
        /// </summary>
        [Fact]
        public void ReceivedGridAndPalette_ChooseWhatIsSprayed()
        {
            string game = Game("PureColorBrightness = 1");
            string received = Path.Combine(Sprays(game), "Received");
            File.Copy(Data("tall.jpg"), Path.Combine(received, "tall.jpg"));
            File.WriteAllText(Path.Combine(received, "tall.jpg.source.txt"), "Alice");
            string log = Run(game, "state_InLevel F7 ~ DownArrow DownArrow DownArrow Y wait_30 screen RightArrow Y wait_20 Escape " +
                "hold_H_2 wait_25 F7 ~ UpArrow UpArrow UpArrow UpArrow RightArrow DownArrow Y DownArrow Y ~ screen DownArrow RightArrow Y Escape hold_H_2 wait_25");
            string[] screens = Screens(log);

            Assert.Contains("24x48 RGBA32 \"SprayPreview_tall.jpg\"", screens[0]);
            Assert.Contains("\"tall.jpg from Alice\"", screens[0]);
            Assert.DoesNotContain("wide.png", screens[0]);
            // Favourites first (starred), then the built-in colours.
            Assert.Matches("\"★\"\\r?\\nlabel .* \"#30FF60\"", screens[1]);
            Assert.Equal(new[] { "tall.jpg size=1.53 FFFFFFFF", "solid Rectangle size=1.53 00FFFFFF" }, Placed(log));
            Assert.Contains("\nRecentColors = #00FFFF,#30FF60,", Cfg(game));
        }

        /// <summary>
        /// Presets tab: Shift+Y saves the settings in the highlighted slot, Y applies a slot (the next spray
        /// uses it), and Backspace clears only when pressed twice.
        /// </summary>
        [Fact]
        public void Presets_SaveApplyAndClear()
        {
            string game = Game("Size = 1.2\nColor = #3070FF\n[Presets]\nFull2 = wide.png|#30FF60|2|0.5|1|1|1|0");
            string log = Run(game, "state_InLevel wait_20 F7 ~ UpArrow LeftArrow DownArrow Y hold_LeftShift_2 Y RightArrow Y " +
                "Backspace screen Backspace screen Escape Escape hold_H_2 wait_25");
            string[] screens = Screens(log);

            Assert.Contains("\"Press Backspace again to confirm delete (ESC cancel)\"", screens[0]);
            Assert.Contains("\"wide.png | #30FF60 | Triangle | 0.5m\"", screens[0]);
            Assert.Contains("\"wide.png | #3070FF | Rectangle | 1.2m\"", screens[1]);
            Assert.Matches("\"Full 2\"\\r?\\nlabel .* \"<empty>\"", screens[1]);
            // Full 2 was applied before it was cleared.
            Assert.Equal(new[] { "wide.png size=0.5 FFFFFFFF" }, Placed(log));
            string cfg = Cfg(game);
            Assert.Matches(@"\nFull1 = wide\.png\|#3070FF\|0\|1\.2\|", cfg);
            Assert.Contains("\nFull2 = \n", cfg);
            Assert.Contains("\nColor = #30FF60\n", cfg);
        }

        /// <summary>
        /// Look tab: stepping static brightness, then gamma, drops the textures and makes them again from
        /// the file with the new values (0.55 and 1.1 turn the blue 255 into 132).
        /// </summary>
        [Fact]
        public void StaticBrightnessAndGamma_RemakeTheTexture()
        {
            string game = Game("StaticBrightness = 0.5");
            string log = Run(game, "state_InLevel wait_30 F7 ~ UpArrow RightArrow RightArrow DownArrow RightArrow wait_20 DownArrow RightArrow wait_20");

            Assert.Matches(@"(static image cache invalidated[\s\S]*texture ready wide\.png 64x32[\s\S]*){2}", log);
            using (BinaryReader br = new BinaryReader(File.OpenRead(Path.Combine(Sprays(game), ".texturecache", "wide.png.texcache"))))
            {
                br.ReadBytes(6 + 16);
                Assert.Equal("max=0|b=0.55|g=1.1|flip=True", br.ReadString());
                br.ReadBytes(12);
                Assert.Equal(new byte[] { 0, 0, 132, 255 }, br.ReadBytes(4));
            }
        }

        /// <summary>The Image tab's last row cycles en, zh and ko; tabs and rows follow, and it is saved.</summary>
        [Fact]
        public void Language_SwitchesTheMenuText()
        {
            string game = Game("");
            string log = Run(game, "F7 ~ " + string.Concat(Enumerable.Repeat("DownArrow ", 9)) + "RightArrow screen RightArrow screen RightArrow screen");
            string[] screens = Screens(log);

            Assert.Contains("\"> 语言：中文\"", screens[0]);
            Assert.Contains("\"图片\"", screens[0]);
            Assert.Contains("\"  图片：wide.png  [1/1]   [Y 打开图库]\"", screens[0]);
            Assert.Contains("\"> 언어: 한국어\"", screens[1]);
            Assert.Contains("\"프리셋\"", screens[1]);
            Assert.Contains("\"> Language: English\"", screens[2]);
            Assert.Contains("\"Image\"", screens[2]);
            Assert.Contains("\nLanguage = en\n", Cfg(game));
        }

        /// <summary>
        /// Action tab: Y on the spray key row waits for the next key, which then sprays instead of H;
        /// the last row resets settings to their defaults (the key, the size) but keeps presets.
        /// </summary>
        [Fact]
        public void RebindAndReset()
        {
            string game = Game("Size = 1\n[UI]\nLanguage = zh\n[Presets]\nFull3 = wide.png|#3070FF|0|1|1|1|1|0");
            string log = Run(game, "F7 ~ UpArrow LeftArrow LeftArrow " + string.Concat(Enumerable.Repeat("DownArrow ", 6)) +
                "Y screen J screen Escape state_InLevel wait_60 hold_H_2 wait_25 hold_J_2 wait_25 " +
                "F7 ~ DownArrow Y screen");
            string[] screens = Screens(log);

            Assert.Contains("\"按新键，ESC 取消...\"", screens[0]);
            Assert.Contains("\"> 喷漆快捷键：J   [Y 改键]\"", screens[1]);
            Assert.Contains("\"  Spray key: H   [Y rebind]\"", screens[2]);
            // The new key sprays from the press that binds it; H no longer does.
            int h = log.IndexOf("> hold H 2"), j = log.IndexOf("> hold J 2");
            Assert.Empty(Placed(log.Substring(h, j - h)));
            Assert.Equal(new[] { "wide.png size=1 FFFFFFFF" }, Placed(log.Substring(j)));
            string cfg = Cfg(game);
            Assert.Contains("\nKey = H\n", cfg);
            Assert.Contains("\nSize = 1.53\n", cfg);
            Assert.Contains("\nLanguage = en\n", cfg);
            Assert.Contains("\nFull3 = wide.png|#3070FF|0|1|1|1|1|0\n", cfg);
        }
    }
}
