// Stand-in for GTFO's Player (PlayerAgent, PlayerManager, FPSCamera), Enemies.EnemyAgent and LevelGeneration.LG_ComputerTerminal components.
using SNetwork;
using UnityEngine;

namespace Player
{
    public class PlayerAgent : MonoBehaviour
    {
        public SNet_Player Owner { get; set; }
        public FPSCamera FPSCamera { get; set; }
    }

    public static class PlayerManager
    {
        private static PlayerAgent s_localAgent;

        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; } = new Il2CppSystem.Collections.Generic.List<PlayerAgent>();

        public static PlayerAgent GetLocalPlayerAgent()
        {
            return s_localAgent;
        }

        /// <summary>Host-facing: the agent the local player controls (null outside a level).</summary>
        public static void SetLocalPlayerAgent(PlayerAgent agent)
        {
            s_localAgent = agent;
        }
    }
}

public class FPSCamera : MonoBehaviour
{
}

namespace Enemies
{
    public class EnemyAgent : MonoBehaviour
    {
    }
}

namespace LevelGeneration
{
    public class LG_ComputerTerminal : MonoBehaviour
    {
    }
}
