/*
 * Checks that the spray plugin, run inside the GtfoHost process, bakes GIF atlases and static
 * images as BC7 when configured, reuses its disk cache, rebakes older atlases at start, and stays
 * on RGBA when the encoder library is missing. Each test builds a throwaway game folder with
 * GtfoGame.Game, drives the host with typed commands through HostProcess, then checks log lines,
 * atlas headers, file sizes and cache files. SetConfig edits the .cfg between host runs, so the
 * next start sees the new setting. Tests share no state, since each uses its own temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static SprayPaint.Tests.GtfoGame;

namespace SprayPaint.Tests
{
    /// <summary>
    /// BC7 through the native stand-in stubs/bc7f (issue 6), driven through stubs/GtfoHost: GIF atlases
    /// baked as BC7, static images compressed to BC7, and RGBA or legacy atlases replaced at start.
    /// </summary>
    public class Bc7Tests
    {
        private const string Host = "GtfoHost";

        private static string Atlas(string game, string gif)
        {
            return Path.Combine(Sprays(game), ".gifatlas", gif + ".gifatlas");
        }

        private static string Game(string paint, params string[] images)
        {
            return GtfoGame.Game("[Paint]\n" + paint, images);
        }

        private static void SetConfig(string game, string key, string value)
        {
            // Multiline lets ^ and $ match a single line, so only the "key = value" line is
            // replaced. The key goes into the pattern unescaped, so it has to be plain word
            // characters. If no such line exists, the file is written back unchanged.
            File.WriteAllText(Config(game), Regex.Replace(File.ReadAllText(Config(game)), "^" + key + " = .*$", key + " = " + value, RegexOptions.Multiline));
        }

        /// <summary>The atlas header's width, height, format and frame count.</summary>
        private static int[] Header(string atlas)
        {
            byte[] bytes = File.ReadAllBytes(atlas);
            Assert.Equal("SPGATL1\0", Encoding.ASCII.GetString(bytes, 0, 8));
            // Returns the ints at byte offsets 12, 16, 20 and 24 in that order, so index 2 is the
            // format: 3 after a BC7 bake and 1 for the RGBA atlases below.
            return new[] { 12, 16, 20, 24 }.Select(o => BitConverter.ToInt32(bytes, o)).ToArray();
        }

        private static string[] SceneSprays(string log)
        {
            // Each `scene` command prints one such line per spray in the scene, so one spray gives
            // one line per snapshot.
            return Regex.Matches(log, @"^spray SprayDecal .*$", RegexOptions.Multiline).Select(m => m.Value.Trim()).ToArray();
        }

        [Fact]
        public void GifAtlas_IsBakedAsBc7AndAnimates()
        {
            string game = Game("ImageFile = anim.gif\nAtlasUseBC7 = true", "anim.gif");
            string log;
            using (HostProcess host = new HostProcess(Host, "--game", game))
            {
                host.Send("state InLevel");
                host.WaitFor(@"atlas ready anim\.gif 16x48 fmt=3$");
                host.WaitFor(@"gif atlas loaded anim\.gif frames=3 size=16x48 fmt=BC7$");
                // One `scene` plus eleven more two ticks apart gives the twelve snapshots checked
                // below, spread out enough for the GIF frame to advance.
                log = host.RunToEnd("hold H 2\nwait 20\nscene\n" + string.Concat(Enumerable.Repeat("wait 2\nscene\n", 11)));
            }

            // Three 16x16 frames in one column, 16 bytes a 4x4 block after the header and frame records.
            Assert.Equal(new[] { 16, 48, 3, 3 }, Header(Atlas(game, "anim.gif")));
            // 44 header bytes, plus 3 frame records of 20 bytes, plus 16x48 pixels as 4x12 blocks
            // of 16 bytes: 44 + 60 + 768 = 872.
            Assert.Equal(44 + 3 * 20 + 4 * 12 * 16, new FileInfo(Atlas(game, "anim.gif")).Length);
            string[] sprays = SceneSprays(log);
            Assert.Equal(12, sprays.Length);
            Assert.All(sprays, s => Assert.Matches(@"texture=16x48 BC7 front=on back=on gif=\d/3$", s));
            // The last three characters are the "d/3" frame counter; two or more distinct values
            // show that the decal changed frames.
            Assert.True(sprays.Select(s => s.Substring(s.Length - 3)).Distinct().Count() >= 2, log);
        }

        /// <summary>
        /// Off, the spray's texture is RGBA at full size; on, it is compressed to BC7 within StaticBC7MaxSize
        /// (64x32 fits 32x16), cached on disk and indexed, and the next start takes it from the cache.
        /// </summary>
        [Fact]
        public void StaticImage_IsCompressedToBc7WhenOn()
        {
            string game = Game("ImageFile = wide.png\nStaticUseBC7 = false\nStaticBC7MaxSize = 32", "wide.png");
            string script = "state InLevel\nwait 30\nhold H 2\nwait 10\nscene";
            string bc7Cache = Path.Combine(Sprays(game), ".texturecache", "wide.png.bc7cache");

            // First run, with StaticUseBC7 still false as Game wrote it.
            string log = HostProcess.Run(Host, script, "--game", game);
            Assert.Contains("texture=64x32 RGBA32 front=on", Assert.Single(SceneSprays(log)));
            Assert.DoesNotContain("static bc7", log);
            Assert.False(File.Exists(bc7Cache));

            // The 64x32 image is scaled to fit 32 on its longer side, keeping its 2:1 shape, hence
            // 32x16 below.
            SetConfig(game, "StaticUseBC7", "true");
            log = HostProcess.Run(Host, script, "--game", game);
            Assert.Contains("static bc7 ready wide.png 32x16", log);
            Assert.Contains("texture=32x16 BC7 front=on", Assert.Single(SceneSprays(log)));
            Assert.True(File.Exists(bc7Cache), log);
            // The index line holds a tab before the cache path, so the test matches the full path
            // as its own field.
            Assert.Contains("\t" + bc7Cache, File.ReadAllText(Path.Combine(Sprays(game), ".cache", "index.tsv")));

            // Third run with no config change: the texture must come from the cache, not from a
            // new compression.
            log = HostProcess.Run(Host, script, "--game", game);
            Assert.Contains("texture cache hit wide.png 32x16 bc7", log);
            Assert.DoesNotContain("static bc7 ready", log);
            Assert.Contains("texture=32x16 BC7 front=on", Assert.Single(SceneSprays(log)));
        }

        /// <summary>
        /// An RGBA atlas baked while AtlasUseBC7 was off stays while it is off; once on, it is removed at
        /// start with the legacy DXT atlases (formats 0 and 2), and all three are baked again as BC7.
        /// </summary>
        [Fact]
        public void AtStart_RgbaAndLegacyAtlasesAreRebakedAsBc7()
        {
            string game = Game("AtlasUseBC7 = false", "anim.gif");
            using (HostProcess host = new HostProcess(Host, "--game", game))
                host.WaitFor(@"atlas ready anim\.gif 16x48 fmt=1$");
            Assert.Equal(1, Header(Atlas(game, "anim.gif"))[2]);
            // A second start with the setting still off must leave the RGBA atlas in place.
            string log = HostProcess.Run(Host, "wait 30", "--game", game);
            Assert.DoesNotContain("removed RGBA atlases", log);
            Assert.Equal(1, Header(Atlas(game, "anim.gif"))[2]);

            foreach (int legacy in new[] { 0, 2 })
            {
                string gif = "dxt" + legacy + ".gif";
                File.Copy(Path.Combine(Sprays(game), "anim.gif"), Path.Combine(Sprays(game), gif));
                // Each fake atlas is only a 44-byte header, with the magic at offset 0 and the
                // format at offset 20, which is the field Header reads at index 2.
                byte[] header = new byte[44];
                Encoding.ASCII.GetBytes("SPGATL1\0").CopyTo(header, 0);
                BitConverter.GetBytes(legacy).CopyTo(header, 20);
                File.WriteAllBytes(Atlas(game, gif), header);
            }
            SetConfig(game, "AtlasUseBC7", "true");
            using (HostProcess host = new HostProcess(Host, "--game", game))
            {
                // Expected counts: two fake legacy atlases, one RGBA atlas, and all three queued
                // for a BC7 bake.
                host.WaitFor(@"removed legacy DXT atlases=2$");
                host.WaitFor(@"removed RGBA atlases for BC7 rebake=1$");
                host.WaitFor(@"atlas scan queued=3$");
                foreach (string gif in new[] { "anim.gif", "dxt0.gif", "dxt2.gif" })
                    host.WaitFor(@"atlas ready " + Regex.Escape(gif) + " 16x48 fmt=3$");
            }
            foreach (string gif in new[] { "anim.gif", "dxt0.gif", "dxt2.gif" })
                Assert.Equal(new[] { 16, 48, 3, 3 }, Header(Atlas(game, gif)));
        }

        /// <summary>Without bc7f.dll beside the plugin, BC7 is unavailable: atlases and sprays stay RGBA.</summary>
        [Fact]
        public void WithoutTheEncoder_AtlasesAndImagesStayRgba()
        {
            string build = HostProcess.TempDir();
            // The plugin output folder for the same build configuration as the tests, taken from
            // the name of the test directory's parent.
            string built = Path.Combine(HostProcess.RepoRoot(), "src", "BepInEx", "bin", new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent.Name, "net10.0");
            // Copies every built file except bc7f.dll into a new folder, which is then passed to
            // the host with --plugin.
            foreach (string file in Directory.GetFiles(built))
                if (Path.GetFileName(file) != "bc7f.dll") File.Copy(file, Path.Combine(build, Path.GetFileName(file)));
            string game = Game("ImageFile = wide.png\nAtlasUseBC7 = true\nStaticUseBC7 = true", "wide.png", "anim.gif");
            string log;
            using (HostProcess host = new HostProcess(Host, "--game", game, "--plugin", build))
            {
                host.Send("state InLevel");
                // fmt=1 even though AtlasUseBC7 is true, because without the encoder the atlas is
                // baked as RGBA.
                host.WaitFor(@"atlas ready anim\.gif 16x48 fmt=1$");
                log = host.RunToEnd("wait 20\nhold H 2\nwait 10\nscene");
            }

            Assert.Contains("[SprayPaint] bc7f unavailable:", log);
            Assert.Equal(1, Header(Atlas(game, "anim.gif"))[2]);
            Assert.Contains("texture=64x32 RGBA32 front=on", Assert.Single(SceneSprays(log)));
            Assert.False(File.Exists(Path.Combine(Sprays(game), ".texturecache", "wide.png.bc7cache")));
        }
    }
}
