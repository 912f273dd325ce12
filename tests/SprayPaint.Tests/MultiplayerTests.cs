/*
 * Runs two GtfoHost processes, or one host and scripted FakePeer sockets, over loopback and checks
 * what each side logs and prints when a teammate sprays. Pair starts Alice as master and Bob,
 * gives each the other's lookup and port, and blocks until both report the join. Tests then drive
 * the hosts with typed commands and read results through Print, which returns the newest scene or
 * screen block. The FakePeer tests build raw frames by hand with Place and Chunk and read Bob's
 * FileRequest and FileAck replies, so a transfer can skip a chunk or carry a hash its bytes do not
 * match.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static SprayPaint.Tests.GtfoGame;

namespace SprayPaint.Tests
{
    /// <summary>
    /// Multiplayer (issue 5): two stubs/GtfoHost processes, Alice (A, 1001, master) and Bob (B, 1002), play
    /// together over loopback. Both look at the wall (face at z = 3) from the origin, eyes at 1.6 m.
    /// </summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// Prefix for every game config here; Game appends each test's own sections after it. BC7
        /// off keeps textures uncompressed, matching the RGBA32 patterns asserted below, and the
        /// Network section switches networking and multiplayer on.
        /// </summary>
        private const string Common = "[Paint]\nDebugLog = true\nStaticUseBC7 = false\nAtlasUseBC7 = false\n[Network]\nEnabled = true\nMultiplayerEnabled = true\n";

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port. The listener is stopped at once
        /// so a host process can bind that number itself.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Game(string cfg, params string[] images)
        {
            return GtfoGame.Game(Common + cfg, images);
        }

        /// <summary>
        /// The peers argument is the other player's lookup:port, e.g. "1002:" plus Bob's port for
        /// Alice. --master is appended only when master is true.
        /// </summary>
        private static HostProcess Host(string game, ulong lookup, string name, int port, string peers, bool master = false)
        {
            string[] args = { "--game", game, "--lookup", lookup.ToString(), "--name", name, "--port", port.ToString(), "--peers", peers };
            return new HostProcess("GtfoHost", master ? args.Append("--master").ToArray() : args);
        }

        /// <summary>Starts Alice and Bob and waits until each has the other in its lobby.</summary>
        private static (HostProcess a, HostProcess b) Pair(string gameA, string gameB)
        {
            // Both ports are picked before either host starts, because each host needs the other's
            // port on its command line.
            int portA = FreePort(), portB = FreePort();
            HostProcess a = Host(gameA, 1001, "Alice", portA, "1002:" + portB, true);
            HostProcess b = Host(gameB, 1002, "Bob", portB, "1001:" + portA);
            // Waiting on both sides means each lobby holds the other before any test sends input.
            a.WaitFor(@"player joined: Bob \(1002\)");
            b.WaitFor(@"player joined: Alice \(1001\)");
            return (a, b);
        }

        /// <summary>Types a printing command (`scene` or `screen`) and returns what it printed.</summary>
        private static string Print(HostProcess host, string command)
        {
            string end = "--- end " + command + " ---";
            // Counting the end markers already in the output lets the loop below tell a fresh
            // printout from one printed earlier in the same run.
            int before = Regex.Matches(host.Output, end).Count;
            host.Send(command);
            // Polls every 20 ms for up to 20 s. On timeout the whole output goes into the
            // exception message.
            DateTime until = DateTime.UtcNow.AddSeconds(20);
            while (Regex.Matches(host.Output, end).Count <= before)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("no " + command + " in:\n" + host.Output);
                Thread.Sleep(20);
            }
            string output = host.Output;
            // The newest end marker and the last header before it bound the block just printed.
            // The returned text starts at the header and stops before the end marker.
            int stop = output.LastIndexOf(end, StringComparison.Ordinal);
            int start = output.LastIndexOf("--- " + command + " (", stop, StringComparison.Ordinal);
            return output.Substring(start, stop - start);
        }

        private static int Count(string text, string pattern)
        {
            return Regex.Matches(text, pattern).Count;
        }

        /// <summary>Alice's spray appears on Bob at her spot with her image (Bob has it) at Bob's RemoteSizeMeters; Alice keeps one.</summary>
        [Fact]
        public void SprayAppearsOnTeammateWithItsImageAndReceivedSize()
        {
            // Alice sprays wide.png, a 2:1 image both sides have. Bob's RemoteSizeMeters of 0.5
            // sets the received width, so Bob expects a size of 0.50 x 0.25.
            var (a, b) = Pair(Game("[Paint]\nImageFile = wide.png", "wide.png"), Game("[Network]\nRemoteSizeMeters = 0.5", "wide.png"));
            using (a)
            using (b)
            {
                a.Send("hold H 2");
                b.WaitFor(@"decal placed .* from 1001");
                b.Send("wait 30");
                string scene = Print(b, "scene");
                // A z of 2.9x puts the mark just in front of the wall face at z = 3, with its
                // normal pointing back toward the viewer along -z.
                Assert.Matches(@"spray SprayDecal.* from 1001 pos=\(0\.00, 1\.60, 2\.9\d\) normal=\(0\.00, 0\.00, -1\.00\) size=\(0\.50, 0\.25, .*texture=64x32 RGBA32 front=on", scene);
                // Alice's scene holds only her own spray, with no from-1001 tag, so nothing of
                // hers comes back to her as a remote spray.
                Assert.Equal(1, Count(Print(a, "scene"), "spray SprayDecal"));
                Assert.DoesNotContain("from 1001", Print(a, "scene"));
            }
        }

        /// <summary>
        /// Bob lacks Alice's GIF (a valid GIF with 300 KB of padding) and downloads it: chunks at Alice's upload
        /// limit, progress on the menu, Received/ with its .source.txt, the waiting spray, then the baked atlas.
        /// </summary>
        [Fact]
        public void AutoDownloadFetchesMissingImageAndAtlas()
        {
            // Alice serves files and caps uploads at 64 KB/s. big.gif is then written as anim.gif
            // followed by 300 KB of zero bytes, so it stays a valid GIF that Bob does not have.
            string gameA = Game("[Paint]\nImageFile = big.gif\n[Network]\nServeFiles = true\nUploadLimitKB = 64", "anim.gif");
            byte[] gif = File.ReadAllBytes(Data("anim.gif")).Concat(new byte[300 * 1024]).ToArray();
            File.WriteAllBytes(Path.Combine(Sprays(gameA), "big.gif"), gif);
            // Bob fetches missing files on his own. With AtlasMode = 2 the test also expects him
            // to request Alice's baked atlas.
            string gameB = Game("[Network]\nAutoDownload = true\nAtlasMode = 2");
            var (a, b) = Pair(gameA, gameB);
            using (a)
            using (b)
            {
                // Spraying only once Alice's atlas is ready means the later atlas request has
                // something to serve.
                a.WaitFor(@"atlas ready big\.gif");
                a.Send("hold H 2");
                b.WaitFor(@"requested file=big\.gif from=1001 targeted=True");
                // Timing starts at Bob's request, so the elapsed time covers the transfer and not
                // the setup.
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                a.WaitFor(@"sending image=big\.gif chunks=76 to=1002");
                // Chunk 25 of 76 is mid-transfer, so the screen printed next must count the spray
                // as both missing and transferring.
                b.WaitFor(@"receiving big\.gif chunks=25/76");
                b.Send("F7");
                Assert.Matches(@"Missing: 1   Transferring: 1", Print(b, "screen"));
                // The logged byte count must equal the padded file length, so a short download
                // fails here.
                b.WaitFor(@"downloaded image=big\.gif bytes=" + gif.Length);
                // 300 KB at 64 KB/s takes more than 4 s.
                Assert.True(watch.ElapsedMilliseconds > 3500, "took " + watch.ElapsedMilliseconds + " ms");
                string received = Path.Combine(Sprays(gameB), "Received");
                Assert.Equal(gif, File.ReadAllBytes(Path.Combine(received, "big.gif")));
                // The .source.txt beside the received file holds the sender's lookup, 1001.
                Assert.Equal("1001", File.ReadAllText(Path.Combine(received, "big.gif.source.txt")));
                // After the image, Bob requests the atlas under an atlas:-prefixed name. The spray
                // that was waiting is placed once that snapshot is installed.
                b.WaitFor(@"requested file=atlas:big\.gif from=1001");
                a.WaitFor(@"sending atlas=big\.gif");
                b.WaitFor(@"atlas snapshot installed big\.gif");
                b.WaitFor(@"decal placed .* from 1001");
                // A gif=frame/count field on Bob's spray shows that it is drawn as an animation.
                Assert.Matches(@"from 1001 .* gif=\d+/\d+", Print(b, "scene"));
            }
        }

        /// <summary>A download that takes over two minutes at the 64 KB/s floor completes while chunks keep coming.</summary>
        [Fact]
        public void SlowDownloadOverTwoMinutesCompletes()
        {
            string gameA = Game("[Paint]\nImageFile = big.gif\n[Network]\nServeFiles = true\nUploadLimitKB = 64", "anim.gif");
            // 8400 KB of padding at 64 KB/s takes about 131 s, so the download has to keep running
            // past the two-minute mark.
            byte[] gif = File.ReadAllBytes(Data("anim.gif")).Concat(new byte[8400 * 1024]).ToArray();
            File.WriteAllBytes(Path.Combine(Sprays(gameA), "big.gif"), gif);
            var (a, b) = Pair(gameA, Game("[Network]\nAutoDownload = true"));
            using (a)
            using (b)
            {
                a.WaitFor(@"atlas ready big\.gif");
                a.Send("hold H 2");
                // The 180000 ms wait allows three minutes, which leaves room over the expected 131
                // s.
                b.WaitFor(@"downloaded image=big\.gif bytes=" + gif.Length, 180000);
            }
        }

        /// <summary>An image name of more than 256 UTF-8 bytes (90 CJK characters) reaches Bob whole.</summary>
        [Fact]
        public void LongImageNameReachesTeammate()
        {
            // Each of the 90 CJK characters takes 3 UTF-8 bytes, so the name is 270 + 4 = 274
            // bytes, over 256.
            string name = new string('图', 90) + ".png";
            var (a, b) = Pair(Game("[Paint]\nImageFile = " + name), Game(""));
            using (a)
            using (b)
            {
                a.Send("hold H 2");
                // The alternation returns early on a protocol error instead of timing out, and
                // Assert.Equal then shows which line arrived.
                Assert.Equal("remote image=" + name, b.WaitFor(@"remote image=[^ ]*|unsupported spray protocol").Value);
            }
        }

        /// <summary>
        /// Alice serves nothing. Without AutoDownload Bob's spray just waits: no request, no label. Turned on
        /// from the menu, Bob asks and shows "Downloading..." over the spot, but nothing is sent.
        /// </summary>
        [Fact]
        public void MissingImageWaitsWithoutAutoDownloadOrServer()
        {
            // Alice has a.png but does not serve files, and Bob has neither the file nor
            // AutoDownload.
            var (a, b) = Pair(Game("[Paint]\nImageFile = a.png", "a.png"), Game(""));
            using (a)
            using (b)
            {
                a.Send("hold H 2");
                b.WaitFor(@"remote image=a\.png");
                b.Send("wait 20");
                // After 20 more frames with auto download off, no Downloading... label is on Bob's
                // screen.
                Assert.DoesNotContain("Downloading...", Print(b, "screen"));
                // F7 opens the menu and the arrows move to the Network tab's Auto download row.
                // The row is checked while OFF, then RightArrow toggles it and Escape closes the
                // menu.
                foreach (string key in "F7 UpArrow RightArrow RightArrow RightArrow RightArrow DownArrow DownArrow".Split(' ')) b.Send(key);
                Assert.Contains("\"> Auto download: OFF", Print(b, "screen"));
                b.Send("RightArrow");
                b.Send("Escape");
                b.WaitFor(@"requested file=a\.png from=1001 targeted=True");
                Assert.Matches("label [0-9,.-]+ \"Downloading...\"", Print(b, "screen"));
                b.Send("wait 200");
                // After 200 more frames Bob's scene is still empty, because the spray waits for a
                // file that never arrives.
                Assert.Contains("(0 sprays)", Print(b, "scene"));
                // Nothing logged before Bob's last echoed RightArrow may be a request, so the
                // request above came from turning the option on.
                Assert.DoesNotContain("requested file", b.Output.Substring(0, b.Output.LastIndexOf("> RightArrow", StringComparison.Ordinal)));
                // Alice never sends anything, since she does not serve files.
                Assert.DoesNotContain("sending image", a.Output);
            }
        }

        /// <summary>Bob hides Alice from the Network tab's players list: her sprays go at once, come back, and the choice is saved.</summary>
        [Fact]
        public void HidingTeammateHidesAndShowsTheirSprays()
        {
            string gameB = Game("", "a.png");
            var (a, b) = Pair(Game("[Paint]\nImageFile = a.png", "a.png"), gameB);
            using (a)
            using (b)
            {
                a.Send("hold H 2");
                b.WaitFor(@"decal placed .* from 1001");
                // The key sequence reaches the players list on the Network tab and ends with Y.
                // The row still reads VISIBLE after it, and each later Y flips Alice's state.
                foreach (string key in "F7 UpArrow RightArrow RightArrow RightArrow RightArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow DownArrow Y".Split(' ')) b.Send(key);
                Assert.Contains("\"> Alice   VISIBLE\"", Print(b, "screen"));
                b.Send("Y");
                Assert.Contains("\"> Alice   HIDDEN\"", Print(b, "screen"));
                // Hiding turns off both renderers of Alice's spray instead of removing it, so
                // showing her again brings the same spray back.
                Assert.Contains("front=off back=off", Print(b, "scene"));
                // The choice is saved to Bob's config as a list of lookups: 1001 while hidden,
                // empty once shown.
                Assert.Contains("HiddenRemotePlayers = 1001\n", File.ReadAllText(Config(gameB)));
                b.Send("Y");
                Assert.Contains("front=on back=on", Print(b, "scene"));
                Assert.Contains("HiddenRemotePlayers = \n", File.ReadAllText(Config(gameB)));
            }
        }

        /// <summary>
        /// With one remote GIF allowed to animate, the nearer of Alice's two GIFs plays; F9 clears only remote
        /// sprays; the B key turns multiplayer off with its tone, and then nothing goes either way.
        /// </summary>
        [Fact]
        public void RemoteGifBudgetClearRemoteAndMultiplayerSwitch()
        {
            // Bob sprays solid colour with no image, and only one remote GIF may animate at a
            // time.
            string gameB = Game("[Paint]\nPureColorMode = true\n[Network]\nMaxVisibleRemoteGifs = 1", "anim.gif");
            var (a, b) = Pair(Game("[Paint]\nImageFile = anim.gif", "anim.gif"), gameB);
            using (a)
            using (b)
            {
                // Alice sprays straight ahead, turns 20° right and sprays again.
                a.Send("hold H 2\nwait 30\nlook 20 0\nhold H 2");
                // (.|\n)* spans lines, so both of Alice's placements must appear in that order.
                b.WaitFor(@"decal placed anim\.gif from 1001(.|\n)*decal placed anim\.gif from 1001");
                // Bob adds his own spray 20° to the left, which makes three sprays in his scene.
                b.Send("look -20 0\nhold H 2\nwait 150");
                string scene = Print(b, "scene");
                Assert.Equal(3, Count(scene, "spray SprayDecal"));
                // Exactly one of Alice's GIFs ends with gif=n/3 and the other with (off), so one
                // animates within the budget of 1.
                Assert.Equal(1, Count(scene, @"from 1001 .*gif=\d+/3\n"));
                Assert.Equal(1, Count(scene, @"from 1001 .*gif=\d+/3 \(off\)"));

                // F9 removes the two remote sprays and keeps Bob's own, leaving one.
                b.Send("F9");
                scene = Print(b, "scene");
                Assert.Equal(1, Count(scene, "spray SprayDecal"));
                Assert.DoesNotContain("from 1001", scene);

                // B switches multiplayer off, which plays a sound at volume 0.5 and writes
                // MultiplayerEnabled = false to Bob's config.
                b.Send("B");
                b.WaitFor(@"sound \S+ volume 0\.5 on SprayPaintSound");
                Assert.Contains("MultiplayerEnabled = false", File.ReadAllText(Config(gameB)));
                a.Send("look -20 0\nhold H 2");
                // count=3 is the third spray in Alice's own scene, made after Bob switched off.
                a.WaitFor(@"count=3");
                b.Send("look 20 0\nhold H 2");
                // Bob's count=2 is his first solid spray plus this one, since F9 kept his own.
                b.WaitFor(@"decal placed solid .*count=2");
                b.Send("wait 60");
                a.Send("wait 60");
                // Print blocks until each host has worked through its queued commands, so the
                // counts below include the effects of the 60-frame waits.
                Print(a, "scene");
                Print(b, "scene");
                // Bob logs only Alice's two earlier images, and Alice only Bob's first solid
                // spray, which went out before B. Nothing crossed in either direction after the
                // switch.
                Assert.Equal(2, Count(b.Output, @"remote image=anim\.gif"));
                Assert.Equal(1, Count(a.Output, @"decal placed solid .* from 1002"));
            }
        }

        /// <summary>
        /// A scripted teammate speaking the stand-in's loopback wire (hello: u64 lookup, string name; then
        /// frames: string event, i32 length, bytes), for what no plugin sends or a real sender never gets wrong.
        /// </summary>
        private sealed class FakePeer : IDisposable
        {
            /// <summary>
            /// The listener takes the host's outgoing connection, which carries frames from the
            /// host. Join opens a second connection for frames to the host, so each direction uses
            /// its own socket.
            /// </summary>
            private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The read thread queues each frame here in arrival order for Receive to take.
            /// </summary>
            private readonly BlockingCollection<(string Name, byte[] Data)> m_received = new BlockingCollection<(string, byte[])>();
            private TcpClient m_client;
            private BinaryWriter m_writer;

            internal FakePeer()
            {
                m_listener.Start();
                // The thread is a background thread, so a peer the host never connects to cannot
                // keep the test process alive.
                new Thread(Read) { IsBackground = true }.Start();
            }

            internal int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

            private void Read()
            {
                // The loop runs until a read throws, for instance when the socket closes, and the
                // empty catch then ends the thread quietly.
                try
                {
                    // Only one connection is accepted. Its hello lookup and name are read and
                    // dropped, and each later frame is a BinaryWriter-prefixed name, an int32
                    // length and that many bytes.
                    BinaryReader r = new BinaryReader(m_listener.AcceptTcpClient().GetStream());
                    r.ReadUInt64();
                    r.ReadString();
                    while (true)
                    {
                        string name = r.ReadString();
                        m_received.Add((name, r.ReadBytes(r.ReadInt32())));
                    }
                }
                catch { }
            }

            /// <summary>
            /// Sends the hello the host expects: the u64 lookup, then the name. Flush pushes it out
            /// before the caller waits for the join line.
            /// </summary>
            internal void Join(int hostPort, ulong lookup, string name)
            {
                m_client = new TcpClient();
                m_client.Connect(IPAddress.Loopback, hostPort);
                m_writer = new BinaryWriter(m_client.GetStream());
                m_writer.Write(lookup);
                m_writer.Write(name);
                m_writer.Flush();
            }

            /// <summary>
            /// Writes a frame in the same layout Read parses: name, int32 length, payload.
            /// </summary>
            internal void Send(string name, byte[] data)
            {
                m_writer.Write(name);
                m_writer.Write(data.Length);
                m_writer.Write(data);
                m_writer.Flush();
            }

            /// <summary>
            /// Each TryTake waits up to 20 s. Frames with other names are dropped, so the wait only
            /// ends on the named event or on silence.
            /// </summary>
            internal BinaryReader Receive(string name)
            {
                while (m_received.TryTake(out var e, 20000)) if (e.Name == name) return new BinaryReader(new MemoryStream(e.Data));
                // Reached only when 20 s pass with no frame at all.
                throw new TimeoutException("no " + name);
            }

            public void Dispose()
            {
                m_client?.Close();
                m_listener.Stop();
            }
        }

        /// <summary>
        /// Disposing the writer flushes it, and MemoryStream.ToArray still works after the stream
        /// is closed.
        /// </summary>
        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms)) write(w);
            return ms.ToArray();
        }

        /// <summary>A SprayPaint.Place payload (SprayData): a spray on the wall at x, 1.6.</summary>
        private static byte[] Place(string image, string hash, float x, uint id)
        {
            return Bytes(w =>
            {
                // Eleven floats, the first three being the position x, 1.6, 2.98, just in front of
                // the wall at z = 3.
                foreach (float f in new[] { x, 1.6f, 2.98f, 0f, 0f, -1f, 1f, 1f, 1f, 1f, 0.5f }) w.Write(f);
                // The image name and hash are written as an int32 byte count plus raw UTF-8, not
                // as BinaryWriter strings. An empty hash writes a count of 0 and no bytes.
                w.Write(Encoding.UTF8.GetByteCount(image));
                w.Write(Encoding.UTF8.GetBytes(image));
                w.Write(Encoding.UTF8.GetByteCount(hash));
                w.Write(Encoding.UTF8.GetBytes(hash));
                w.Write((byte)0);
                w.Write((byte)1);
                // The last field is the spray's uint id.
                w.Write(id);
            });
        }

        private static byte[] Chunk(ulong request, int total, int index, byte[] data, string transferHash)
        {
            // Unlike Place, this writes the transfer hash as a BinaryWriter length-prefixed
            // string.
            return Bytes(w => { w.Write(request); w.Write(total); w.Write(index); w.Write(data.Length); w.Write(data); w.Write(transferHash); });
        }

        private static HostProcess Bob(string game, int port, FakePeer peer, ulong lookup, string name)
        {
            // Bob's peer list names the fake peer's lookup and listener port.
            HostProcess b = Host(game, 1002, "Bob", port, lookup + ":" + peer.Port);
            // Join has to wait until Bob is listening, or its connect would be refused.
            b.WaitFor("listening on loopback");
            peer.Join(port, lookup, name);
            b.WaitFor(@"player joined: " + name);
            return b;
        }

        /// <summary>Alice's SprayPaint.RemoveImage removes her sprays of that image only; others' and other images stay.</summary>
        [Fact]
        public void RemoveImageEventRemovesThatPlayersSpraysOfThatImage()
        {
            using FakePeer alice = new FakePeer();
            int port = FreePort();
            using HostProcess b = Bob(Game("[Paint]\nImageFile = a.png", "a.png", "b.png"), port, alice, 1001, "Alice");
            using FakePeer carol = new FakePeer();
            // Carol joins on the same port. Bob's peer list does not name her, so only her
            // outgoing frames take part.
            carol.Join(port, 1003, "Carol");
            // Bob sprays once himself, turned away from where the others' marks go.
            b.Send("look -20 0\nhold H 2");
            alice.Send("SprayPaint.Place", Place("a.png", "", 0f, 11));
            alice.Send("SprayPaint.Place", Place("a.png", "", 1f, 12));
            alice.Send("SprayPaint.Place", Place("b.png", "", 2f, 13));
            carol.Send("SprayPaint.Place", Place("a.png", "", 3f, 14));
            b.WaitFor(@"decal placed a\.png from 1003");
            b.Send("wait 10");
            // 5 = Bob's 1 + Alice's 3 + Carol's 1.
            Assert.Equal(5, Count(Print(b, "scene"), "spray SprayDecal"));
            // The RemoveImage payload is the bare UTF-8 name with no length prefix.
            alice.Send("SprayPaint.RemoveImage", Encoding.UTF8.GetBytes("a.png"));
            b.Send("wait 10");
            string scene = Print(b, "scene");
            // Only Alice's two a.png sprays go: 5 - 2 = 3.
            Assert.Equal(3, Count(scene, "spray SprayDecal"));
            Assert.Equal(0, Count(scene, @"a\.png from 1001"));
            Assert.Equal(1, Count(scene, @"b\.png from 1001"));
            Assert.Equal(1, Count(scene, @"a\.png from 1003"));
        }

        /// <summary>
        /// Downloading from a sender that skips a chunk: Bob acks what it has, the missing chunk completes the
        /// file. A file whose bytes do not match the transfer hash is deleted.
        /// </summary>
        [Fact]
        public void DownloadAcksMissingChunksAndDeletesHashMismatch()
        {
            using FakePeer alice = new FakePeer();
            string game = Game("[Network]\nAutoDownload = true");
            using HostProcess b = Bob(game, FreePort(), alice, 1001, "Alice");
            // wide.png plus 9000 zero bytes is cut into three chunks: 4096 bytes, 4096 bytes and
            // the rest.
            byte[] file = File.ReadAllBytes(Data("wide.png")).Concat(new byte[9000]).ToArray();
            // Lowercase hex SHA-256 of the whole file, sent in Place and again with each chunk.
            string hash = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
            byte[][] parts = { file.Take(4096).ToArray(), file.Skip(4096).Take(4096).ToArray(), file.Skip(8192).ToArray() };

            alice.Send("SprayPaint.Place", Place("c.png", hash, 0f, 21));
            // AutoDownload makes Bob request c.png, which he lacks. The request's u64 id has to be
            // echoed in every chunk.
            BinaryReader request = alice.Receive("SprayPaint.FileRequest");
            ulong id = request.ReadUInt64();
            Assert.Equal("c.png", request.ReadString());
            alice.Send("SprayPaint.FileChunk", Chunk(id, 3, 0, parts[0], hash));
            // Chunk 1 is skipped, so Bob acks with the total of 3 and a one-byte mask.
            alice.Send("SprayPaint.FileChunk", Chunk(id, 3, 2, parts[2], hash));
            BinaryReader ack = alice.Receive("SprayPaint.FileAck");
            Assert.Equal(id, ack.ReadUInt64());
            Assert.Equal(3, ack.ReadInt32());
            // 5 is binary 101: chunks 0 and 2 received, chunk 1 missing.
            Assert.Equal(new byte[] { 5 }, ack.ReadBytes(ack.ReadInt32()));
            alice.Send("SprayPaint.FileChunk", Chunk(id, 3, 1, parts[1], hash));
            // Chunk 1 completes the file, which is placed and saved under Received along with the
            // sender's lookup.
            b.WaitFor(@"decal placed c\.png from 1001");
            string received = Path.Combine(Sprays(game), "Received");
            Assert.Equal(file, File.ReadAllBytes(Path.Combine(received, "c.png")));
            Assert.Equal("1001", File.ReadAllText(Path.Combine(received, "c.png.source.txt")));

            // d.png's Place carries an empty hash. The single chunk claims the whole file's hash
            // but holds only the first 4096 bytes as a complete one-chunk file, so the bytes
            // cannot match.
            alice.Send("SprayPaint.Place", Place("d.png", "", 1f, 22));
            id = alice.Receive("SprayPaint.FileRequest").ReadUInt64();
            alice.Send("SprayPaint.FileChunk", Chunk(id, 1, 0, parts[0], hash));
            b.WaitFor(@"hash mismatch downloaded d\.png");
            Assert.False(File.Exists(Path.Combine(received, "d.png")));
            // Neither the file nor a .part file is left behind.
            Assert.False(File.Exists(Path.Combine(Sprays(game), "d.png.part")));
        }
    }
}
