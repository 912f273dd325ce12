using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SprayPaint.Tests.GtfoGame;

namespace SprayPaint.Tests
{
    /// <summary>The BepInEx plugin's start on stubs/GtfoHost (issue 3): load with its config, and the F7 menu.</summary>
    public class GtfoHostTests
    {
        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Installed as plugins/SprayPaintMod, the plugin's Sprays/ is beside it, so images come in from the
        /// legacy plugins/SprayPaint/Sprays (and its Received) and from loose files beside the assembly,
        /// never overwriting a file already there. Every entry is written; edited values are read back.
        /// </summary>
        [Fact]
        public void LoadBindsConfigAndPreparesFolders()
        {
            string game = HostProcess.TempDir();
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            string legacy = Path.Combine(plugins, "SprayPaint", "Sprays");
            string mine = Path.Combine(plugins, "SprayPaintMod");
            Write(Path.Combine(legacy, "a.png"), "legacy a");
            Write(Path.Combine(legacy, "c.gif"), "legacy c");
            Write(Path.Combine(legacy, "notes.txt"), "not an image");
            Write(Path.Combine(legacy, "Received", "r.png"), "legacy r");
            Write(Path.Combine(mine, "b.jpg"), "loose b");
            Write(Path.Combine(mine, "Sprays", "a.png"), "mine a");

            string log = HostProcess.Run("GtfoHost", "wait 5", "--game", game, "--plugin-folder", "SprayPaintMod");
            string sprays = Path.Combine(mine, "Sprays");
            Assert.Contains("[SprayPaint] folder watcher enabled", log);
            Assert.Contains("[SprayPaint] loaded v0.1.8", log);
            Assert.Contains("[SprayPaint] sprays folder: " + sprays, log);
            Assert.Contains("[SprayPaint] selected image= cfg=", log);
            Assert.Equal("mine a", File.ReadAllText(Path.Combine(sprays, "a.png")));
            Assert.Equal("legacy c", File.ReadAllText(Path.Combine(sprays, "c.gif")));
            Assert.Equal("loose b", File.ReadAllText(Path.Combine(sprays, "b.jpg")));
            Assert.Equal("legacy r", File.ReadAllText(Path.Combine(sprays, "Received", "r.png")));
            Assert.False(File.Exists(Path.Combine(sprays, "notes.txt")));

            string cfg = File.ReadAllText(Config(game));
            Assert.Equal(114, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            cfg = cfg.Replace("ImageFile = \n", "ImageFile = b.jpg\n").Replace("Size = 1.53\n", "Size = 2.5\n");
            File.WriteAllText(Config(game), cfg);

            log = HostProcess.Run("GtfoHost", "F7\nscreen", "--game", game, "--plugin-folder", "SprayPaintMod");
            Assert.Contains("[SprayPaint] selected image=b.jpg cfg=b.jpg", log);
            Assert.Contains("\"  Size: 2.50 m\"", Screens(log)[0]);
            cfg = File.ReadAllText(Config(game));
            Assert.Contains("\nSize = 2.5\n", cfg);
            Assert.Contains("\nImageFile = b.jpg\n", cfg);
        }

        /// <summary>
        /// F7 opens the panel with its tabs and rows; Down/Right step the size and save it; Up from the first
        /// row focuses the tabs and Right moves to the Color tab; Y opens the palette, Escape backs out to the
        /// panel and F7 closes it. A first start with no legacy folder still makes Sprays/Received.
        /// </summary>
        [Fact]
        public void MenuNavigatesChangesAndCloses()
        {
            string game = HostProcess.TempDir();
            string log = HostProcess.Run("GtfoHost",
                "F7\nscreen\nDownArrow\nRightArrow\nscreen\nUpArrow\nUpArrow\nRightArrow\nscreen\n" +
                "DownArrow\nDownArrow\nY\nscreen\nEscape\nscreen\nF7\nscreen", "--game", game);
            string[] screens = Screens(log);
            Assert.Equal(6, screens.Length);
            Assert.True(Directory.Exists(Path.Combine(Sprays(game), "Received")));
            Assert.Contains("\"SprayPaint  (ESC close)\"", screens[0]);
            foreach (string tab in new[] { "Image", "Color", "Look", "Behavior", "Network", "Action", "Presets" })
                Assert.Contains("\"" + tab + "\"", screens[0]);
            Assert.Contains("\"> Image: <none>", screens[0]);
            Assert.Contains("\"  Size: 1.53 m\"", screens[0]);

            Assert.Contains("\"> Size: 1.58 m\"", screens[1]);
            Assert.Contains("\"> Color\"", screens[2]);
            Assert.Contains("\"> [Y] Solid color: OFF\"", screens[2]);

            Assert.Contains("\"Arrows select  Y apply  ESC back\"", screens[3]);
            Assert.Contains("\"#FF8A00\"", screens[3]);
            Assert.Contains("\"> Solid color: #FF8A00   [Y palette]\"", screens[4]);
            Assert.Equal("", screens[5]);
            Assert.Contains("[SprayPaint] menu open=False", log);

            Match size = Regex.Match(File.ReadAllText(Config(game)), @"^Size = (.*)$", RegexOptions.Multiline);
            Assert.Equal(1.58f, float.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture), 3);
        }
    }
}
