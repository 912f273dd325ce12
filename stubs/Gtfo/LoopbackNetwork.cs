// Stand-in for the game's Steam networking under GTFO.API: carries named events between host processes over loopback TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SNetwork;

namespace GTFO.API
{
    /// <summary>
    /// Each host listens on its own loopback port and keeps one connection to every configured peer's
    /// port. A connection opens with the sender's hello (u64 lookup, string nick name) and then carries
    /// frames (string event name, i32 length, bytes), so events arrive whole and in order per sender.
    /// A peer is in the lobby while its connection to this host is open.
    /// </summary>
    internal static class LoopbackNetwork
    {
        private sealed class Peer
        {
            internal ulong Lookup;
            internal int Port;
            internal readonly BlockingCollection<byte[]> Outbox = new BlockingCollection<byte[]>();
            internal TcpClient Client;
        }

        private sealed class Inbound
        {
            internal int Kind; // 0 join, 1 event, 2 leave
            internal ulong Sender;
            internal string Name;
            internal byte[] Data;
        }

        private static readonly Dictionary<ulong, Peer> s_peers = new Dictionary<ulong, Peer>();
        private static readonly ConcurrentQueue<Inbound> s_inbox = new ConcurrentQueue<Inbound>();
        private static readonly List<TcpClient> s_incoming = new List<TcpClient>();
        // Open incoming connections per sender lookup (frame loop thread only).
        private static readonly Dictionary<ulong, int> s_open = new Dictionary<ulong, int>();
        private static TcpListener s_listener;
        private static volatile bool s_running;

        internal static void Start(int listenPort, IEnumerable<KeyValuePair<ulong, int>> peers)
        {
            s_running = true;
            s_listener = new TcpListener(IPAddress.Loopback, listenPort);
            s_listener.Start();
            StartThread(AcceptLoop, "net accept");
            foreach (KeyValuePair<ulong, int> p in peers)
            {
                Peer peer = new Peer { Lookup = p.Key, Port = p.Value };
                s_peers[p.Key] = peer;
                StartThread(() => ConnectLoop(peer), "net peer " + p.Key);
            }
        }

        internal static void Stop()
        {
            s_running = false;
            try { if (s_listener != null) s_listener.Stop(); } catch { }
            lock (s_incoming)
            {
                foreach (TcpClient c in s_incoming) try { c.Close(); } catch { }
                s_incoming.Clear();
            }
            foreach (Peer peer in s_peers.Values)
            {
                try { peer.Outbox.CompleteAdding(); } catch { }
                try { if (peer.Client != null) peer.Client.Close(); } catch { }
            }
        }

        internal static void SendToAll(string eventName, byte[] payload)
        {
            foreach (Peer peer in s_peers.Values) Queue(peer, eventName, payload);
        }

        internal static void SendTo(ulong lookup, string eventName, byte[] payload)
        {
            Peer peer;
            if (s_peers.TryGetValue(lookup, out peer)) Queue(peer, eventName, payload);
        }

        private static void Queue(Peer peer, string eventName, byte[] payload)
        {
            // Only players in the lobby get events, as in the game; the frame waits in the peer's
            // outbox while the connection to it is still opening.
            SNet_Player player;
            if (!s_running || !SNet.TryGetPlayer(peer.Lookup, out player)) return;
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(eventName);
                w.Write(payload.Length);
                w.Write(payload);
            }
            try { peer.Outbox.Add(ms.ToArray()); } catch { }
        }

        /// <summary>Runs on the frame loop's thread: lobby joins and leaves, then handlers, in arrival order.</summary>
        internal static void Pump()
        {
            int count = s_inbox.Count;
            Inbound item;
            while (count-- > 0 && s_inbox.TryDequeue(out item))
            {
                int open;
                s_open.TryGetValue(item.Sender, out open);
                if (item.Kind == 0)
                {
                    s_open[item.Sender] = open + 1;
                    if (open == 0)
                    {
                        Console.WriteLine("[Network] player joined: " + item.Name + " (" + item.Sender + ")");
                        SNet.Join(item.Sender, item.Name);
                    }
                }
                else if (item.Kind == 2)
                {
                    s_open[item.Sender] = Math.Max(0, open - 1);
                    if (open == 1)
                    {
                        Console.WriteLine("[Network] player left: " + item.Sender);
                        SNet.Leave(item.Sender);
                    }
                }
                else
                {
                    NetworkAPI.Dispatch(item.Sender, item.Name, item.Data);
                }
            }
        }

        private static void StartThread(ThreadStart body, string name)
        {
            Thread thread = new Thread(body) { IsBackground = true, Name = name };
            thread.Start();
        }

        private static void AcceptLoop()
        {
            while (s_running)
            {
                try
                {
                    TcpClient client = s_listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (s_incoming) s_incoming.Add(client);
                    StartThread(() => ReadLoop(client), "net read");
                }
                catch { if (!s_running) return; }
            }
        }

        private static void ReadLoop(TcpClient client)
        {
            bool joined = false;
            ulong sender = 0;
            try
            {
                BinaryReader r = new BinaryReader(client.GetStream());
                sender = r.ReadUInt64();
                string nick = r.ReadString();
                joined = true;
                s_inbox.Enqueue(new Inbound { Kind = 0, Sender = sender, Name = nick });
                while (s_running)
                {
                    string name = r.ReadString();
                    int length = r.ReadInt32();
                    if (length < 0) break;
                    byte[] data = r.ReadBytes(length);
                    if (data.Length < length) break;
                    s_inbox.Enqueue(new Inbound { Kind = 1, Sender = sender, Name = name, Data = data });
                }
            }
            catch { }
            try { client.Close(); } catch { }
            lock (s_incoming) s_incoming.Remove(client);
            if (joined) s_inbox.Enqueue(new Inbound { Kind = 2, Sender = sender });
        }

        private static void ConnectLoop(Peer peer)
        {
            while (s_running)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.NoDelay = true;
                    client.Connect(IPAddress.Loopback, peer.Port);
                    peer.Client = client;
                    NetworkStream stream = client.GetStream();
                    MemoryStream hello = new MemoryStream();
                    using (BinaryWriter w = new BinaryWriter(hello))
                    {
                        w.Write(SNet.LocalPlayer.Lookup);
                        w.Write(SNet.LocalPlayer.NickName ?? "");
                    }
                    byte[] helloBytes = hello.ToArray();
                    stream.Write(helloBytes, 0, helloBytes.Length);
                    foreach (byte[] frame in peer.Outbox.GetConsumingEnumerable())
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch { }
                try { client.Close(); } catch { }
                peer.Client = null;
                if (s_running) Thread.Sleep(200);
            }
        }
    }
}
