/*
 * Drives the MelonLoader mod by running stubs/ScheduleOneHost once per test with a typed script
 * and then reading the log it returns. UserData builds the folder passed as --userdata, and
 * SaveFolder builds save folders for the load command. Run starts the host, and each call is a
 * separate process with its own state. Most checks cut the log just before a command's echoed ">
 * command" line, take the last dump from that cut with LastDump, and narrow it to placed sprays
 * with Sprays. Vector then reads a bracketed tuple such as pos or size from one of those dump
 * lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SprayPaint.Tests
{
    /// <summary>
    /// The MelonLoader mod (namespace Spraypaint) driven through stubs/ScheduleOneHost, one test per job of issue 2.
    /// </summary>
    public class MelonModTests
    {
        private const string HOST = "ScheduleOneHost";

        // Opens the app and picks spray a.png; the preview aims at the wall.
        private const string OPEN_A = "phone open\nclick Sprays\nclick SprayThumb_a.png_BG\nwait 3\n";

        // Sprays what is picked: rolled, one step larger, mirrored.
        private const string SPRAY = "hold Mouse0 8\nmouse 8 0\nscroll 1\nE\nwait 10\n";

        /// <summary>
        /// Opens the app, picks a.png and sprays it once, so the wall carries one rolled, mirrored
        /// spray for tests that need one already placed.
        /// </summary>
        private const string PLACE = OPEN_A + SPRAY;

        /// <summary>
        /// Copies each named file from tests/SprayPaint.Tests/data into a new Spraypaint subfolder;
        /// with no names the subfolder is made but stays empty.
        /// </summary>
        private static string UserData(params string[] images)
        {
            string dir = HostProcess.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "Spraypaint"));
            foreach (string image in images)
            {
                File.Copy(Path.Combine(HostProcess.RepoRoot(), "tests", "SprayPaint.Tests", "data", image), Path.Combine(dir, "Spraypaint", image));
            }
            return dir;
        }

        /// <summary>
        /// Sends the script lines and then quit, and returns the host's combined standard output
        /// and error after it exits.
        /// </summary>
        private static string Run(string userData, string script)
        {
            return HostProcess.Run(HOST, script, "--userdata", userData);
        }

        /// <summary>A save folder whose Player_0/Spraypaint.json holds the given text.</summary>
        private static string SaveFolder(string json)
        {
            string save = HostProcess.TempDir();
            Directory.CreateDirectory(Path.Combine(save, "Player_0"));
            File.WriteAllText(Path.Combine(save, "Player_0", "Spraypaint.json"), json);
            return save;
        }

        /// <summary>The text of the last dump.</summary>
        private static string LastDump(string log)
        {
            // Finds the last "[host] dump" and keeps everything up to the first "[host] end of
            // dump" after it, leaving out the end marker; a log with no dump makes start -1, and
            // the IndexOf call then throws.
            int start = log.LastIndexOf("[host] dump", StringComparison.Ordinal);
            return log.Substring(start, log.IndexOf("[host] end of dump", start, StringComparison.Ordinal) - start);
        }

        /// <summary>The decals of a dump, with the names of their parents, minus the preview aimed at.</summary>
        private static string[] Sprays(string dump)
        {
            // Placed sprays are dumped at least six spaces deep (under Wall), while the preview
            // sits at two spaces under the root, so the indent test drops the preview; the trimmed
            // line still begins with the object's name.
            return dump.Split('\n').Where(l => l.Contains(" decal ") && l.StartsWith("      ")).Select(l => l.Trim()).ToArray();
        }

        private static float[] Vector(string line, string key)
        {
            // The group takes everything up to the first closing bracket, so "pos=(0.500, 1.200,
            // 3.975)" gives 0.5, 1.2 and 3.975; a missing key leaves an empty group, and
            // float.Parse of "" throws.
            string text = Regex.Match(line, key + @"=\(([^)]*)\)").Groups[1].Value;
            return text.Split(", ").Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// The regex needs Spraypaint to be the list's only entry; two such lines across a run with
        /// two dumps and a return to Main show the subfile was not added a second time.
        /// </summary>
        [Fact]
        public void Start_LogsPatchesAndAddsTheSubfileOnce()
        {
            string log = Run(UserData("a.png", "b.png"), "dump\nscene Menu\nscene Main\ndump");

            Assert.Contains("TalnoLio's Spraypaint initializing.", log);
            Assert.Contains("Patched Il2CppScheduleOne.PlayerScripts.Player.Awake: prefix", log);
            Assert.Contains("Patched Il2CppScheduleOne.PlayerScripts.Player.WriteData: postfix", log);
            Assert.Contains("Patched Il2CppScheduleOne.PlayerScripts.Player.Load: postfix", log);
            Assert.Contains("Patched Il2CppScheduleOne.GameInput.Exit: prefix", log);
            Assert.Contains("Patched Il2CppScheduleOne.Persistence.LoadManager.StartGame: postfix", log);
            Assert.Equal(2, Regex.Matches(log, @"Player extraFiles=\[Spraypaint\]").Count);
        }

        [Fact]
        public void SceneMain_MakesTheAppAndLeavingCleansUp()
        {
            string log = Run(UserData("a.png", "b.png"), "wait 3\ndump\nscene Menu\ndump\nscene Main\nwait 3\ndump");

            string first = log.Substring(0, log.IndexOf("> scene Menu", StringComparison.Ordinal));
            // Somewhere after AppIcons, a button eight spaces deep must have a Label child ten
            // spaces deep that reads Sprays; the lazy group lets other icons come first.
            Assert.Matches(@"AppIcons\n(.*\n)*? {8}\S.*button\n {10}Label text=""Sprays""", LastDump(first));
            Assert.Contains("SprayThumb_a.png_BG button", first);
            Assert.Contains("SprayThumb_b.png_BG button", first);
            Assert.Contains("Cleaning up SprayApp", log);
            // Cut before the final "> scene Main", this is the dump taken while in Menu.
            string menu = LastDump(log.Substring(0, log.LastIndexOf("> scene Main", StringComparison.Ordinal)));
            Assert.DoesNotContain("SpraysApp", menu);
            // Once for each time Main is entered.
            Assert.Equal(2, Regex.Matches(log, "Creating SprayApp").Count);
            string last = LastDump(log);
            Assert.Contains("SprayThumb_b.png_BG button", last);
            Assert.DoesNotContain("Can't destroy Transform", log);
            // Starting at the app's root, exactly one Scroll View may sit ten spaces deep, so
            // entering Main again builds the app's contents only once.
            string app = last.Substring(last.IndexOf("\n      SpraysApp\n", StringComparison.Ordinal));
            Assert.Single(Regex.Matches(app, @"\n {10}Scroll View\n"));
        }

        [Fact]
        public void Placement_PreviewFollowsAimAndReleasePlacesTheSpray()
        {
            string log = Run(UserData("a.png", "b.png"), OPEN_A + "dump\nlook 10 0\nwait 3\ndump\n" + SPRAY + @"
                dump
                look 60 0
                wait 2
                dump");

            // aimed is the dump taken before turning, and turned is the one after look 10 0; the
            // first decal line in each is the preview, because nothing has been placed yet.
            string aimed = LastDump(log.Substring(0, log.IndexOf("> look 10 0", StringComparison.Ordinal)));
            string turned = LastDump(log.Substring(0, log.IndexOf("> hold", StringComparison.Ordinal)));
            float[] before = Vector(aimed.Split('\n').First(l => l.Contains(" decal ")), "pos");
            float[] after = Vector(turned.Split('\n').First(l => l.Contains(" decal ")), "pos");
            Assert.InRange(before[0], -0.01f, 0.01f);
            // With the wall about 4 m ahead, turning 10 degrees moves the hit point sideways by
            // about 4 × tan 10° ≈ 0.71 m, which falls inside 0.5 to 1.
            Assert.InRange(after[0], 0.5f, 1f);
            Assert.InRange(after[2], 3.4f, 4f);

            // While the button is held the mouse rolls the spray, not the camera.
            Assert.Contains("PlayerCamera look=(10.000, 0.000)", LastDump(log.Substring(0, log.IndexOf("> look 60 0", StringComparison.Ordinal))));
            // The spray sound is played on the new projector at half volume.
            Assert.Matches(@"sound spray volume 0\.5 on DecalProjector-", log);
            string spray = Assert.Single(Sprays(LastDump(log)));
            Assert.Contains("material=a.png", spray);
            // A negative u scale is how the dump shows the mirroring from E in SPRAY.
            Assert.Contains("uv=(-1.000, 1.000)", spray);
            float[] size = Vector(spray, "size");
            // 10 degrees off the wall's normal, 4 m away; a.png is twice as wide as high.
            Assert.Equal((0.2f + 0.5f * 4f / MathF.Cos(10f * MathF.PI / 180f)) * 1.2f, size[0], 2);
            Assert.Equal(size[0] * 0.5f, size[1], 2);
            // A nonzero z rotation shows that the mouse 8 0 made while holding rolled the spray.
            Assert.NotEqual(0f, Vector(spray, "rot")[2]);
            // The placed projector is parented to the Wall it hit.
            Assert.Matches(@"\n {4}Wall\n {6}DecalProjector-", LastDump(log));
        }

        [Fact]
        public void Placement_AimedAtNothingHidesThePreviewAndPlacesNothing()
        {
            // look 0 -80 turns the aim almost straight down, where the test expects nothing to be
            // hit.
            string log = Run(UserData("a.png"), OPEN_A + "look 0 -80\nwait 3\n" + SPRAY + "dump");

            Assert.DoesNotContain("sound spray", log);
            Assert.Empty(Sprays(LastDump(log)));
            // The preview remains at the root but is inactive.
            Assert.Matches(@"\n  DecalProjector-\S* \(inactive\) decal", LastDump(log));
        }

        [Fact]
        public void Removal_HighlightsAndRemovesTheAimedSpray()
        {
            string log = Run(UserData("a.png"), PLACE + @"
                back rightclick
                click Erase Button
                look 60 0
                wait 3
                Mouse0
                wait 2
                dump
                look 0 0
                wait 3
                dump
                Mouse0
                wait 2
                dump
                back escape
                click SprayThumb_a.png_BG
                wait 3
                hold Mouse0 2
                wait 4
                Delete
                wait 2
                dump");

            // The dump before "> look 0 0" is taken with the aim 60 degrees away, so the first
            // click in removal hit nothing and the spray keeps its a.png material.
            string away = LastDump(log.Substring(0, log.IndexOf("> look 0 0", StringComparison.Ordinal)));
            Assert.Contains("material=a.png", Assert.Single(Sprays(away)));
            // While aimed at the spray, its material is swapped for a highlight.
            string aimed = LastDump(log.Substring(0, log.LastIndexOf("> Mouse0", StringComparison.Ordinal)));
            Assert.DoesNotContain("material=a.png", Assert.Single(Sprays(aimed)));
            string removed = LastDump(log.Substring(0, log.IndexOf("> back escape", StringComparison.Ordinal)));
            Assert.Empty(Sprays(removed));
            // One remove sound a removal: the click in removal, Delete in placement.
            Assert.Equal(2, Regex.Matches(log, @"sound remove volume 1 on DecalProjector-").Count);

            // One spray sound from PLACE and one from the hold Mouse0 2 after going back to
            // placement; Delete then removes that second spray.
            Assert.Equal(2, Regex.Matches(log, "sound spray volume").Count);
            Assert.Empty(Sprays(LastDump(log)));
        }

        [Fact]
        public void Back_LeavesPlacementAndRemovalButPassesThroughInTheGrid()
        {
            string log = Run(UserData("a.png"), @"
                phone open
                click Sprays
                click SprayThumb_a.png_BG
                wait 2
                back rightclick
                wait 2
                dump
                click Erase Button
                wait 2
                Escape
                wait 2
                back escape
                dump");

            // back rightclick in placement returns to the spray grid, and the phone stays on the
            // app.
            string afterPlacement = LastDump(log.Substring(0, log.IndexOf("> click Erase Button", StringComparison.Ordinal)));
            Assert.Contains("Title text=\"Select a Spray\"", afterPlacement);
            Assert.Matches("HomeScreen canvas=off", afterPlacement);
            // Of the three backs, only one reaches the game's Exit, and it comes as Escape; the
            // log line about the home screen shows the grid let it through.
            Assert.Single(Regex.Matches(log, @"GameInput\.Exit\("));
            Assert.Contains("GameInput.Exit(Escape)", log);
            Assert.Contains("phone: back to the home screen", log);
        }

        [Fact]
        public void SaveAndLoad_BringsEverySprayBack()
        {
            string save = HostProcess.TempDir();
            // A comma between digits in a name stays a comma.
            string userData = UserData("a.png");
            // The copy is renamed so that its name has a comma between digits.
            File.Copy(Path.Combine(HostProcess.RepoRoot(), "tests", "SprayPaint.Tests", "data", "b.png"), Path.Combine(userData, "Spraypaint", "b1,2.png"));
            string log = Run(userData, PLACE + @"
                back rightclick
                click SprayThumb_b1,2.png_BG
                look 15 10
                wait 3
                E
                wait 2
                Mouse0
                wait 2
                phone close
                wait 2
                dump
                save " + save + @"
                load " + save + @"
                wait 3
                dump");

            // The save's file list must include the mod's subfile beside Player.json.
            Assert.Contains("Player_0/Player.json, Player_0/Spraypaint.json", log);
            string json = File.ReadAllText(Path.Combine(save, "Player_0", "Spraypaint.json"));
            Assert.Contains("\"sprayName\":\"a.png\"", json);
            Assert.Contains("\"sprayName\":\"b1,2.png\"", json);
            Assert.Contains("Loaded 2 sprays.", log);
            string saved = LastDump(log.Substring(0, log.IndexOf("> save", StringComparison.Ordinal)));
            // ^\S* strips each line's leading object name, and sorting lines them up, so the
            // before and after lines compare on material, pose, size and uv alone.
            string[] before = Sprays(saved).Select(l => Regex.Replace(l, @"^\S*", "")).OrderBy(l => l).ToArray();
            string[] after = Sprays(LastDump(log)).Select(l => Regex.Replace(l, @"^\S*", "")).OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "a.png", "b1,2.png" }, before.Select(l => Regex.Match(l, "material=(\\S*)").Groups[1].Value).ToArray());
            // a.png was sprayed mirrored, b1,2.png not.
            Assert.Equal(new[] { "(-1.000, 1.000)", "(1.000, 1.000)" }, before.Select(l => Regex.Match(l, @"uv=(\S* \S*)").Groups[1].Value).ToArray());
            // Every field of both sprays must come back unchanged after save and load.
            Assert.Equal(before, after);
        }

        [Fact]
        public void Load_SkipsAFieldItDoesNotKnowAndReadsTheRest()
        {
            string save = SaveFolder(
                "[{\"sprayName\":\"b.png\",\"note\":\"from another version\",\"position\":{\"x\":0,\"y\":1,\"z\":3.9},\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1},\"scale\":{\"x\":1,\"y\":1,\"z\":1},\"mirror\":true}]");
            string log = Run(UserData("b.png"), "load " + save + "\nwait 3\ndump");

            Assert.Contains("Loaded 1 sprays.", log);
            string spray = Assert.Single(Sprays(LastDump(log)));
            // "mirror":true in the JSON shows up as a u scale of -1.
            Assert.Contains("material=b.png pos=(0.000, 1.000, 3.900) rot=(0.000, 0.000, 0.000, 1.000) size=(1.000, 1.000, 1.000) uv=(-1.000, 1.000)", spray);
        }

        [Fact]
        public void Load_ReadsLegacySpraysDatLater()
        {
            string save = HostProcess.TempDir();
            // One spray per line: image name, position, rotation, scale and the mirror flag,
            // separated by "; ".
            File.WriteAllText(Path.Combine(save, "sprays.dat"), "b.png; (0.5, 1.2, 3.975); (0, 0, 0, 1); (1.5, 1.5, 0.2); False\n");
            string log = Run(UserData("a.png", "b.png"), "load " + save + "\ndump\nwait 20\ndump");

            // Straight after load the wall is still empty; the spray appears only in the dump
            // taken after wait 20.
            Assert.Empty(Sprays(LastDump(log.Substring(0, log.IndexOf("> wait 20", StringComparison.Ordinal)))));
            Assert.Contains("Loading sprays from: " + Path.Combine(save, "sprays.dat"), log);
            string spray = Assert.Single(Sprays(LastDump(log)));
            Assert.Contains("material=b.png pos=(0.500, 1.200, 3.975) rot=(0.000, 0.000, 0.000, 1.000) size=(1.500, 1.500, 0.200)", spray);
        }

        [Fact]
        public void HarmlessMistakes_BadPngEmptyFolderAndMissingOrBadSubfile()
        {
            string empty = HostProcess.TempDir();
            // Cut off part-way through, so the JSON cannot be parsed.
            string bad = SaveFolder("[{\"sprayName\":");
            string userData = UserData();
            File.WriteAllText(Path.Combine(userData, "Spraypaint", "broken.png"), "not a png");
            string log = Run(userData, "phone open\nwait 3\nclick Sprays\nwait 2\ndump\nload " + empty + "\nload " + bad + "\nwait 2\ndump");

            Assert.Contains("Failed to load image: " + Path.Combine(userData, "Spraypaint", "broken.png"), log);
            // broken.png is not counted, which leaves zero usable sprays, so no thumbnails are
            // built.
            Assert.Contains("... found 0 sprays.", log);
            Assert.DoesNotContain("SprayThumb_", log);
            Assert.Contains("Label text=\"Sprays\"", log);
            Assert.Contains("  No sprays found.", log);
            Assert.Contains("Exception loading spraypaint data", log);
            // The bad subfile is reported by the loader's own message, not through the wrap-safe
            // path.
            Assert.DoesNotContain("wrap-safe patch", log);
            Assert.Empty(Sprays(LastDump(log)));
        }

        [Fact]
        public void Save_WrapSafeLogsAnExceptionAndTheGameGoesOn()
        {
            // A saved spray whose image is gone loads without a material, so the next save throws in the postfix.
            string save = SaveFolder(
                "[{\"sprayName\":\"gone.png\",\"position\":{\"x\":0,\"y\":1,\"z\":3.9},\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1},\"scale\":{\"x\":1,\"y\":1,\"z\":1},\"mirror\":false}]");
            string again = HostProcess.TempDir();
            string log = Run(UserData("a.png"), "load " + save + "\nwait 2\nsave " + again + "\ndump");

            Assert.Contains("Exception in wrap-safe patch PlayerPatch.WriteData", log);
            // Player.json is still written even though the postfix threw, but Spraypaint.json is
            // not.
            Assert.Contains("saved " + again + ": Player_0/Player.json", log);
            Assert.False(File.Exists(Path.Combine(again, "Player_0", "Spraypaint.json")));
            // The dump after the save still runs, so the host kept going.
            Assert.Contains("[host] end of dump", log);
        }
    }
}
