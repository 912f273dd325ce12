/*
 * Runs GtfoHost scripts against single-player game folders and checks the decal factory through
 * the host's log and the files it writes into Sprays/: scene printouts, decal placed lines, status
 * messages, texture caches, atlases and the config. Most tests call Run, which plays a whole
 * script and returns the log. Scenes splits that log into one array of spray lines per scene
 * command, in script order, and Placed collects the placement lines, so assertions index scenes by
 * where scene appears in the script. Tests that must act mid-run, such as deleting a file, keep a
 * HostProcess open and wait on its output instead, and some run two or three hosts in parallel
 * through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static SprayPaint.Tests.GtfoGame;

namespace SprayPaint.Tests
{
    /// <summary>
    /// The decal factory's jobs (issue 4), driven through stubs/GtfoHost: the player stands at the
    /// origin, eyes at 1.6 m, facing a wall whose face is at z = 3 with the floor at y = 0.
    /// </summary>
    public class SprayDecalFactoryTests
    {
        private const string Host = "GtfoHost";

        /// <summary>
        /// A game folder with the images in Sprays/ and a .cfg; BC7 is off so the textures stay RGBA.
        /// </summary>
        private static string Game(string paint, params string[] images)
        {
            // Each test's own settings follow under [Paint], after the debug and BC7 lines.
            return GtfoGame.Game("[Paint]\nDebugLog = true\nStaticUseBC7 = false\nAtlasUseBC7 = false\n" + paint, images);
        }

        private static string Run(string game, string script)
        {
            return HostProcess.Run(Host, script, "--game", game);
        }

        /// <summary>The spray lines of every `scene` printout, in order.</summary>
        private static List<string[]> Scenes(string log)
        {
            List<string[]> scenes = new List<string[]>();
            // Singleline lets .*? span lines, and lazy matching stops at each block's own end
            // marker, so every scene becomes one entry.
            foreach (Match m in Regex.Matches(log, @"--- scene \(\d+ sprays\) ---\r?\n(.*?)--- end scene ---", RegexOptions.Singleline))
                scenes.Add(m.Groups[1].Value.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("spray ")).ToArray());
            return scenes;
        }

        private static string[] Placed(string log)
        {
            // Trim drops a trailing \r, so end-anchored patterns such as count=N$ still match.
            return Regex.Matches(log, @"decal placed .*").Select(m => m.Value.Trim()).ToArray();
        }

        [Fact]
        public void SprayImage_PlacesTheProcessedImageOnWallAndFloor()
        {
            string game = Game("ImageFile = wide.png\nSize = 1\nOffset = 0.05\nMaxTextureSize = 32\nStaticBrightness = 0.5\nStaticOpacity = 0.6\nAvoidOverlap = false", "wide.png");
            // Holding H for 40 frames sprays repeatedly. look 30 60 then turns the view onto the
            // floor, as the floor's upward normal below shows.
            string log = Run(game, "state InLevel\nwait 30\nhold H 40\nwait 70\nscene\nlook 30 60\nwait 2\nhold H 2\nwait 10\nscene");
            List<string[]> scenes = Scenes(log);

            // Holding H repeats at the interval; each mark faces out of the wall 5 cm in front of it,
            // 1 m wide at the image's 2:1 aspect, with the texture at MaxTextureSize.
            Assert.True(scenes[0].Length >= 2, log);
            // Offset 0.05 puts each mark at z = 3 - 0.05 = 2.95. The size is 1 x 0.5 from Size = 1
            // at 2:1, and 32x16 is the 64x32 image capped at MaxTextureSize 32.
            foreach (string spray in scenes[0])
                Assert.Matches(@"^spray SprayDecal wide\.png pos=\(0\.00, 1\.60, 2\.95\) normal=\(0\.00, 0\.00, -1\.00\) size=\(1\.00, 0\.50, 1\.00\) active texture=32x16 RGBA32 front=on back=on", spray);
            // An alpha of 99 is StaticOpacity 0.6 × 255 = 153 = 0x99.
            Assert.Matches(@"decal placed wide\.png size=1 up=-?0\.00,1\.00,-?0\.00 color=FFFFFF99", log);

            // On the floor the image's top points along the view, and the floor is one-sided.
            string floor = scenes[1].Last();
            Assert.Matches(@"normal=\(-?0\.00, 1\.00, -?0\.00\) .* back=off", floor);
            // up = (0.50, 0, 0.87) is (sin 30°, 0, cos 30°), the horizontal view direction after
            // turning 30°. count matches the number of sprays in the second scene.
            Assert.Matches(@"up=0\.50,-?0\.00,0\.87 color=FFFFFF99 count=" + scenes[1].Length + "$", Placed(log).Last());

            // The processed pixels (cached on disk): halved brightness, and flipped, so the blue right
            // half of the file comes first in each row.
            using (BinaryReader br = new BinaryReader(File.OpenRead(Path.Combine(Sprays(game), ".texturecache", "wide.png.texcache"))))
            {
                // The cache layout is the SPTEX1 magic, two int64 values and a string that are
                // skipped, then width, height and the length-prefixed RGBA bytes.
                Assert.Equal("SPTEX1", Encoding.ASCII.GetString(br.ReadBytes(6)));
                br.ReadInt64();
                br.ReadInt64();
                br.ReadString();
                Assert.Equal(32, br.ReadInt32());
                Assert.Equal(16, br.ReadInt32());
                byte[] rgba = br.ReadBytes(br.ReadInt32());
                // Brightness 0.5 turns 255 into 127. Pixel 0 is blue, and pixel 31, the last in a
                // 32-wide row, is red.
                Assert.Equal(new byte[] { 0, 0, 127, 255 }, rgba.Take(4).ToArray());
                Assert.Equal(new byte[] { 127, 0, 0, 255 }, rgba.Skip(31 * 4).Take(4).ToArray());
            }
        }

        [Fact]
        public void SprayGif_BakesItsAtlasAndAnimates()
        {
            string game = Game("ImageFile = anim.gif", "anim.gif");
            string log;
            using (HostProcess host = new HostProcess(Host, "--game", game))
            {
                host.Send("state InLevel");
                // Spraying only after the atlas has loaded means every scene shows the animated
                // texture.
                host.WaitFor(@"gif atlas loaded anim\.gif frames=3");
                // A scene every 2 frames sees every step of the 3-frame loop, however slow the frames run.
                log = host.RunToEnd("hold H 2\nwait 20\nscene\n" + string.Concat(Enumerable.Repeat("wait 2\nscene\n", 11)));
            }

            // The baked atlas is cached under .gifatlas.
            Assert.True(File.Exists(Path.Combine(Sprays(game), ".gifatlas", "anim.gif.gifatlas")), log);
            List<string> frames = new List<string>();
            foreach (string[] scene in Scenes(log))
            {
                // Each scene must hold one spray whose line ends gif=n/3, and n is collected.
                Match m = Regex.Match(Assert.Single(scene), @"texture=16x48 RGBA32 front=on back=on gif=(\d)/3$");
                Assert.True(m.Success, log);
                frames.Add(m.Groups[1].Value);
            }
            // At least two distinct frames across the 12 scenes shows that the animation advanced.
            Assert.True(frames.Distinct().Count() >= 2, log);
        }

        [Fact]
        public void SpraySolidColour_InEachShape()
        {
            // With no image, pure colour #3070FF and full brightness, every mark is that colour.
            string game = Game("ImageFile = \nPureColorMode = true\nColor = #3070FF\nPureColorBrightness = 1\nAvoidOverlap = false");
            // The Color tab's third row is the shape; each right arrow moves to the next one.
            StringBuilder script = new StringBuilder("state InLevel\nwait 10\nF7\nwait 3\nUpArrow\nwait 3\nRightArrow\nwait 3\nDownArrow\nwait 3\nDownArrow\nwait 3\nDownArrow\nwait 3\n");
            // Seven rounds of spraying, waiting for the placement and stepping to the next shape.
            for (int i = 0; i < 7; i++) script.Append("hold H 2\nwait 25\nRightArrow\nwait 3\n");
            string log = Run(game, script.Append("scene").ToString());

            string[] shapes = { "Rectangle", "Circle", "Triangle", "Diamond", "Star", "Arrow", "Cross" };
            string[] scene = Scenes(log).Single();
            // The line prefixes before pos= must list the seven shapes in the order they were
            // sprayed.
            Assert.Equal(shapes.Select(s => "spray SprayDecal solid " + s), scene.Select(l => l.Substring(0, l.IndexOf(" pos="))));
            Assert.All(scene, l => Assert.Contains("texture=128x128 RGBA32 front=on", l));
            // 3070FF with an FF alpha.
            Assert.All(Placed(log), l => Assert.Contains("color=3070FFFF", l));
        }

        [Fact]
        public void UndoClearsAndLeavingTheLevel_RemoveSprays()
        {
            string game = Game("ImageFile = wide.png\nAvoidOverlap = false", "wide.png");
            string log = Run(game, "state InLevel\nwait 30\nhold H 2\nwait 25\nhold H 2\nwait 25\nhold H 2\nwait 5\nscene\n" +
                "F11\nwait 2\nscene\nF8\nwait 2\nscene\nwait 20\nhold H 2\nwait 5\nscene\nF10\nwait 2\nscene\n" +
                "wait 20\nhold H 2\nwait 5\nscene\nstate Lobby\nwait 2\nscene");
            // Scene sizes: three sprays, F11 undoes one (2), F8 empties (0), a spray (1), F10
            // empties (0), a spray (1), leaving the level empties (0).
            Assert.Equal(new[] { 3, 2, 0, 1, 0, 1, 0 }, Scenes(log).Select(s => s.Length));
            Assert.Contains("undo last spray", log);
            Assert.Contains("cleared paints on leaving level", log);
        }

        [Fact]
        public void LifetimeAndDistance_CullScaleAndExpire()
        {
            // Lifetime 1 makes marks expire, and the cull distance of 1 and scale end of 2 both
            // lie short of the wall.
            string game = Game("ImageFile = wide.png\nSize = 1\nLifetime = 1\nCullDistance = 1\nDistanceScaleStart = 1\nDistanceScaleEnd = 2\nDistanceScaleMin = 0.5", "wide.png");
            string log = Run(game, "state InLevel\nwait 30\nhold H 2\nwait 12\nscene\nwait 80\nscene");
            // Past DistanceScaleEnd the scale is DistanceScaleMin 0.5, so 1 x 0.5 becomes 0.50 x
            // 0.25.
            List<string[]> scenes = Scenes(log);
            // 3.4 m away: beyond the cull distance (renderers off) and the scaling end (half size).
            Assert.Contains("size=(0.50, 0.25, 1.00) active texture=64x32 RGBA32 front=off back=off", Assert.Single(scenes[0]));
            // 80 frames later the mark has expired.
            Assert.Empty(scenes[1]);
        }

        [Fact]
        public void RemoveMovingSurface_SprayGoesWithItsDoor()
        {
            // The door stands against the wall ahead on the right; opened, it slides 1 m further right.
            const string script = "state InLevel\nwait 30\nlook 34 0\nwait 2\nhold H 2\nwait 5\nscene\ndoor open\nwait 2\nscene\n" +
                "look 45 0\nwait 20\nhold H 2\nwait 5\nscene\ndoor break\nwait 2\nscene";
            const string paint = "ImageFile = wide.png\nSize = 0.5\nAvoidOverlap = false";
            // A second host with RemoveMovingSurface off runs alongside for comparison.
            Task<string> kept = Task.Run(() => Run(Game(paint + "\nRemoveMovingSurface = false", "wide.png"), script));
            string log = Run(Game(paint, "wide.png"), script);

            // Both sprays must land on the door itself.
            Assert.Equal(2, Regex.Matches(log, "hit collider=Door").Count);
            // Opening removes the first mark (surface moved) and breaking removes the second
            // (surface gone).
            Assert.Equal(new[] { 1, 0, 1, 0 }, Scenes(log).Select(s => s.Length));
            Assert.Contains("spray removed: surface moved", log);
            Assert.Contains("spray removed: surface gone", log);
            // With removal off, marks stay through both door events: 1, 1, 2, 2.
            Assert.Equal(new[] { 1, 1, 2, 2 }, Scenes(kept.Result).Select(s => s.Length));
            Assert.DoesNotContain("spray removed", kept.Result);
        }

        [Fact]
        public void Menu_ShowsPreviewsRemakesTexturesAndRefreshesBackFaces()
        {
            // MaxTextureSize 32 shrinks wide.png to 32x16 at first.
            string game = Game("ImageFile = wide.png\nMaxTextureSize = 32", "wide.png", "tall.jpg", "anim.gif");
            StringBuilder script = new StringBuilder("state InLevel\nwait 30\nhold H 2\nwait 5\nscene\nF7\nwait 3\n");
            // Image tab: the fifth row is the image max size (32 -> 128).
            foreach (string key in "DownArrow DownArrow DownArrow DownArrow RightArrow".Split(' ')) script.Append(key + "\nwait 3\n");
            script.Append("wait 20\nscene\n");
            // Behavior tab: its tenth row is the back face.
            foreach (string key in "UpArrow UpArrow UpArrow UpArrow UpArrow RightArrow RightArrow RightArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow RightArrow".Split(' '))
                script.Append(key + "\nwait 3\n");
            script.Append("scene\n");
            // Back to the Image tab's first row: Y opens the gallery; left, Y selects tall.jpg.
            foreach (string key in "UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow UpArrow LeftArrow LeftArrow LeftArrow DownArrow Y".Split(' '))
                script.Append(key + "\nwait 3\n");
            script.Append("wait 60\nscreen\nLeftArrow\nwait 3\nY\nwait 3");
            string log = Run(game, script.ToString());

            List<string[]> scenes = Scenes(log);
            // Raising the limit remakes the texture at 64x32, the image's own size, which is below
            // the new limit.
            Assert.Contains("texture=32x16 RGBA32 front=on back=on", scenes[0].Single());
            Assert.Contains("texture=64x32 RGBA32 front=on back=on", scenes[1].Single());
            // The back-face toggle updates the spray already placed: back=off.
            Assert.Contains("front=on back=off", scenes[2].Single());
            // Gallery previews show tall.jpg and wide.png at their own sizes, plus a 16x16 GIF
            // preview.
            Assert.Contains("24x48 RGBA32 \"SprayPreview_tall.jpg\"", log);
            Assert.Contains("64x32 RGBA32 \"SprayPreview_wide.png\"", log);
            Assert.Contains("16x16 RGBA32 \"SprayGifPreview\"", log);
            // Selecting tall.jpg in the gallery is saved to the config.
            Assert.Contains("ImageFile = tall.jpg", File.ReadAllText(Config(game)));
        }

        [Fact]
        public void TextureCache_IsRegisteredReusedAndRemovedWithTheImage()
        {
            string game = Game("ImageFile = wide.png", "wide.png");
            string source = Path.Combine(Sprays(game), "wide.png");
            string cache = Path.Combine(Sprays(game), ".texturecache", "wide.png.texcache");
            string index = Path.Combine(Sprays(game), ".cache", "index.tsv");
            // The first run builds the texture and records a source<TAB>cache line in index.tsv.
            string first = Run(game, "state InLevel\nwait 30");
            Assert.Contains("texture ready wide.png 64x32", first);
            Assert.Contains(source + "\t" + cache, File.ReadAllText(index));

            // A second run with the same settings loads the cache instead of rebuilding.
            string second = Run(game, "state InLevel\nwait 30");
            Assert.Contains("texture cache hit wide.png 64x32", second);
            Assert.DoesNotContain("texture ready", second);

            // A cache made with other settings is not used, and goes with its image.
            string cfg = Config(game);
            // After MaxTextureSize changes, the old cache no longer matches the settings, so the
            // texture is rebuilt at 32x16.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("MaxTextureSize = 0", "MaxTextureSize = 32"));
            using (HostProcess host = new HostProcess(Host, "--game", game))
            {
                host.Send("state InLevel");
                host.WaitFor("texture ready wide.png 32x16");
                Assert.DoesNotContain("cache hit", host.Output);
                // Deleting the source while the host runs triggers cleanup, which removes both the
                // cache file and its index line.
                File.Delete(source);
                host.WaitFor("auto-removed caches for deleted images=1");
            }
            Assert.False(File.Exists(cache));
            Assert.DoesNotContain("wide.png", File.ReadAllText(index));
        }

        [Fact]
        public void ImagesArePreloadedWhileLoading_AndWhenCopiedIn()
        {
            string game = Game("ImageFile = ", "wide.png");
            using (HostProcess host = new HostProcess(Host, "--game", game))
            {
                // In the Generating state images are preloaded before the level starts.
                host.Send("state Generating");
                host.WaitFor("loading preload wide.png");
                host.WaitFor("texture ready wide.png 64x32");
                host.Send("state InLevel");
                host.Send("wait 10");
                // A file copied into Sprays/ during play is picked up and its texture built.
                File.Copy(Data("tall.jpg"), Path.Combine(Sprays(game), "tall.jpg"));
                host.WaitFor("folder prewarm tall.jpg");
                host.WaitFor("texture ready tall.jpg 24x48");
            }
        }

        [Fact]
        public void HarmlessMistakes_PlaceNothing()
        {
            // Three hosts run in parallel: one with no image, one with an unloadable image, and
            // one aiming at a terminal and then an enemy.
            Task<string> noImage = Task.Run(() => Run(Game("ImageFile = "), "state InLevel\nwait 5\nhold H 2\nwait 5\nscene"));
            Task<string> broken = Task.Run(() => Run(Game("ImageFile = broken.png", "broken.png"), "state InLevel\nwait 10\nhold H 2\nwait 30\nscene"));
            // The terminal blocks the spray; the ray walks through the enemy and finds nothing within reach.
            string log = Run(Game("ImageFile = wide.png", "wide.png"), "state InLevel\nwait 30\nlook -45 0\nwait 2\nhold H 2\nwait 25\nlook 90 0\nwait 2\nhold H 2\nwait 25\nscene");

            Assert.Contains("spray blocked: no image selected", noImage.Result);
            Assert.Empty(Scenes(noImage.Result).Single());
            Assert.Contains("image could not be loaded: broken.png", broken.Result);
            Assert.Empty(Scenes(broken.Result).Single());
            Assert.Contains("hit terminal, blocked", log);
            Assert.Contains("no paint hit", log);
            // No collider hit is logged, so neither attempt reached a surface.
            Assert.DoesNotContain("hit collider=", log);
            Assert.Empty(Scenes(log).Single());
        }

        [Fact]
        public void GifsThatCannotBeBaked_AreTriedOnce()
        {
            // A GIF cut off after its header, and one wider than an atlas page (4097x1).
            string cut = Game("ImageFile = cut.gif");
            File.WriteAllBytes(Path.Combine(Sprays(cut), "cut.gif"), File.ReadAllBytes(Data("anim.gif")).Take(13).ToArray());
            string wide = Game("ImageFile = long.gif\nGifMaxTextureSize = 5000\nAtlasMaxSize = 5000");
            File.WriteAllBytes(Path.Combine(Sprays(wide), "long.gif"), Encoding.ASCII.GetBytes("GIF89a").Concat(new byte[]
                { 0x01, 0x10, 1, 0, 0x80, 0, 0, 255, 255, 255, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0, 0x3B }).ToArray());
            // Both run 240 frames, and Assert.Single shows that each failure is logged once, not
            // retried.
            Task<string> cutLog = Task.Run(() => Run(cut, "wait 240"));
            string wideLog = Run(wide, "wait 240");
            Assert.Single(Regex.Matches(cutLog.Result, "atlas bake failed cut.gif"));
            Assert.Single(Regex.Matches(wideLog, "atlas bake build failed: atlas frame too large long.gif"));
        }

        [Fact]
        public void MaxDecalsDropsTheOldest_AndAvoidOverlapSkipsTheSameSpot()
        {
            string game = Game("ImageFile = wide.png\nSize = 0.5\nMaxDecals = 2", "wide.png");
            // Two sprays at the same spot, then one 20° right and one 20° left.
            string log = Run(game, "state InLevel\nwait 30\nhold H 2\nwait 25\nhold H 2\nwait 25\nscene\n" +
                "look 20 0\nwait 2\nhold H 2\nwait 25\nlook -20 0\nwait 2\nhold H 2\nwait 25\nscene");
            List<string[]> scenes = Scenes(log);
            // The second spray overlapped the first and was skipped.
            Assert.Single(scenes[0]);
            Assert.Contains("spray skipped: overlaps another mark", log);
            // MaxDecals 2 dropped the centre mark, the oldest, when the last one was placed.
            Assert.Equal(2, scenes[1].Length);
            // x = 3 × tan 20° ≈ 1.09 on the wall, mirrored to -1.09 on the left.
            Assert.Contains("pos=(1.09, 1.60, 2.98)", scenes[1][0]);
            Assert.Contains("pos=(-1.09, 1.60, 2.98)", scenes[1][1]);
        }

        [Fact]
        public void KeepAspectOff_SquareMarks_AndRandomRotationTurnsThem()
        {
            string game = Game("ImageFile = tall.jpg\nSize = 1\nKeepAspect = false\nRandomRotation = true\nAvoidOverlap = false", "tall.jpg");
            string log = Run(game, "state InLevel\nwait 30\nhold H 2\nwait 25\nhold H 2\nwait 5\nscene");
            // With KeepAspect off, the 24x48 image becomes a 1 x 1 mark.
            Assert.All(Scenes(log).Single(), l => Assert.Contains("size=(1.00, 1.00, 1.00) active texture=24x48", l));
            string[] ups = Placed(log).Select(l => Regex.Match(l, @"up=(\S+)").Groups[1].Value).ToArray();
            Assert.Equal(2, ups.Length);
            Assert.NotEqual(ups[0], ups[1]);
            // Every up vector has a z of 0, so the rotation stays in the wall's plane, whose
            // normal lies along z.
            Assert.All(ups, u => Assert.Matches(",-?0\\.00$", u));
        }
    }
}
