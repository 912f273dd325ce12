// Stand-in for GTFO's SNetwork: the lobby's players (SNet_Player with Lookup and NickName), the master flag and channel types.
using System;
using System.Collections.Generic;

namespace SNetwork
{
    public enum SNet_ChannelType
    {
        SessionOrderCritical,
        GameOrderCritical,
        GameNonCritical,
        GameReceiveCritical,
    }

    public class SNet_Player
    {
        public ulong Lookup { get; }
        public string NickName { get; internal set; }
        public bool IsLocal { get; }

        internal SNet_Player(ulong lookup, string nickName, bool isLocal)
        {
            Lookup = lookup;
            NickName = nickName;
            IsLocal = isLocal;
        }
    }

    public static class SNet
    {
        private static readonly List<SNet_Player> s_lobby = new List<SNet_Player>();

        public static bool IsMaster { get; private set; }
        public static SNet_Player LocalPlayer { get; private set; }

        /// <summary>The local player first, then the peers in the order they joined.</summary>
        public static IReadOnlyList<SNet_Player> LobbyPlayers { get { return s_lobby; } }

        /// <summary>Host-facing: raised on the frame loop's thread when a peer joins or leaves the lobby.</summary>
        public static event Action<SNet_Player> OnPlayerJoined;
        public static event Action<SNet_Player> OnPlayerLeft;

        public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
        {
            for (int i = 0; i < s_lobby.Count; i++)
            {
                if (s_lobby[i].Lookup == lookup)
                {
                    player = s_lobby[i];
                    return true;
                }
            }
            player = null;
            return false;
        }

        /// <summary>Host-facing: the local player and whether this host is the lobby's master.</summary>
        public static SNet_Player Setup(ulong localLookup, string nickName, bool isMaster)
        {
            s_lobby.Clear();
            IsMaster = isMaster;
            LocalPlayer = new SNet_Player(localLookup, nickName, true);
            s_lobby.Add(LocalPlayer);
            return LocalPlayer;
        }

        internal static void Join(ulong lookup, string nickName)
        {
            SNet_Player player;
            if (TryGetPlayer(lookup, out player))
            {
                player.NickName = nickName;
                return;
            }
            player = new SNet_Player(lookup, nickName, false);
            s_lobby.Add(player);
            OnPlayerJoined?.Invoke(player);
        }

        internal static void Leave(ulong lookup)
        {
            SNet_Player player;
            if (!TryGetPlayer(lookup, out player) || player.IsLocal) return;
            s_lobby.Remove(player);
            OnPlayerLeft?.Invoke(player);
        }
    }
}
