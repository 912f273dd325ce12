// Stand-in for GTFO.API's NetworkAPI: free-sized events registered by name, sent to the lobby's other players through LoopbackNetwork.
using System;
using System.Collections.Generic;
using SNetwork;

namespace GTFO.API
{
    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, byte[]>> s_events = new Dictionary<string, Action<ulong, byte[]>>();
        private static readonly object s_lock = new object();

        public static bool IsEventRegistered(string eventName)
        {
            lock (s_lock) return eventName != null && s_events.ContainsKey(eventName);
        }

        public static void RegisterFreeSizedEvent(string eventName, Action<ulong, byte[]> onReceiveBytes)
        {
            if (string.IsNullOrEmpty(eventName)) throw new ArgumentNullException(nameof(eventName));
            if (onReceiveBytes == null) throw new ArgumentNullException(nameof(onReceiveBytes));
            lock (s_lock)
            {
                if (s_events.ContainsKey(eventName)) throw new ArgumentException("An event named " + eventName + " is already registered");
                s_events.Add(eventName, onReceiveBytes);
            }
        }

        /// <summary>Sends to every other player in the lobby.</summary>
        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical)
        {
            CheckSend(eventName, payload);
            LoopbackNetwork.SendToAll(eventName, payload);
        }

        /// <summary>Sends to one player.</summary>
        public static void InvokeFreeSizedEvent(string eventName, byte[] payload, SNet_Player target, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical)
        {
            CheckSend(eventName, payload);
            if (target == null) throw new ArgumentNullException(nameof(target));
            LoopbackNetwork.SendTo(target.Lookup, eventName, payload);
        }

        private static void CheckSend(string eventName, byte[] payload)
        {
            if (!IsEventRegistered(eventName)) throw new ArgumentException("The event " + eventName + " is not registered");
            if (payload == null || payload.Length == 0) throw new ArgumentOutOfRangeException(nameof(payload), "The payload is empty");
        }

        /// <summary>Host-facing: listens on a loopback port and connects to the peers (lookup, port) of the lobby.</summary>
        public static void StartLoopback(int listenPort, IEnumerable<KeyValuePair<ulong, int>> peers)
        {
            LoopbackNetwork.Start(listenPort, peers);
        }

        /// <summary>Host-facing: runs, on the calling (frame loop) thread, lobby changes and the handlers of events received since the last call.</summary>
        public static void ReceivePending()
        {
            LoopbackNetwork.Pump();
        }

        /// <summary>Host-facing: closes the listener and all connections.</summary>
        public static void StopLoopback()
        {
            LoopbackNetwork.Stop();
        }

        internal static void Dispatch(ulong sender, string eventName, byte[] payload)
        {
            Action<ulong, byte[]> handler;
            lock (s_lock) s_events.TryGetValue(eventName, out handler);
            if (handler == null) return;
            try { handler(sender, payload); }
            catch (Exception ex) { Console.WriteLine("[Network] handler of " + eventName + " failed: " + ex); }
        }
    }
}
