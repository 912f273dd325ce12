// Does the game's part for the host: the level with the local player, a wall, a floor, a door, a terminal, an enemy, and an agent per lobby player.
using System.Collections.Generic;
using Enemies;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace GtfoHost
{
    internal static class GameLevel
    {
        internal const float EyeHeight = 1.6f;

        private static readonly Dictionary<ulong, PlayerAgent> s_remoteAgents = new Dictionary<ulong, PlayerAgent>();
        private static FPSCamera s_camera;
        private static GameObject s_door;

        /// <summary>
        /// The local player stands at the origin looking along +Z: the wall's face is 3 m ahead, the floor's
        /// top at y = 0, a door 1 m wide against the wall ahead on the right (look 34 0), the terminal ahead
        /// on the left (look -45 0) and the enemy to the right (look 90 0), with nothing behind it in reach.
        /// </summary>
        internal static void Build()
        {
            GameObject floor = Box("Floor", new Vector3(0f, -0.05f, 0f), new Vector3(20f, 0.1f, 20f));
            GameObject wall = Box("Wall", new Vector3(0f, 1.5f, 3.1f), new Vector3(10f, 3f, 0.2f));
            s_door = Box("Door", new Vector3(2f, 1.1f, 3f), new Vector3(1f, 2.2f, 0.1f));

            GameObject terminal = new GameObject("Terminal");
            terminal.AddComponent<LG_ComputerTerminal>();
            terminal.transform.position = new Vector3(-1.5f, EyeHeight, 1.5f);
            terminal.transform.rotation = Quaternion.Euler(0f, -45f, 0f);
            Box("Screen", Vector3.zero, new Vector3(0.8f, 0.6f, 0.2f)).transform.SetParent(terminal.transform, false);

            GameObject enemy = new GameObject("Enemy");
            enemy.AddComponent<EnemyAgent>();
            enemy.transform.position = new Vector3(2f, 0f, 0f);
            Box("Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f)).transform.SetParent(enemy.transform, false);

            PlayerAgent local = Agent(SNet.LocalPlayer, Vector3.zero);
            GameObject cameraObject = new GameObject("FPSCamera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetParent(local.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            cameraObject.AddComponent<Camera>();
            s_camera = cameraObject.AddComponent<FPSCamera>();
            local.FPSCamera = s_camera;
            PlayerManager.SetLocalPlayerAgent(local);

            SNet.OnPlayerJoined += OnPlayerJoined;
            SNet.OnPlayerLeft += OnPlayerLeft;
        }

        /// <summary>Turns the local player's view: yaw to the right, pitch down (Unity's rotation order), in degrees.</summary>
        internal static void Look(float yaw, float pitch)
        {
            s_camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>Does to the door what the game does: opening slides it 1 m along the wall, breaking destroys it.</summary>
        internal static void Door(string action)
        {
            if (action == "open") s_door.transform.position += new Vector3(1f, 0f, 0f);
            else if (action == "break") Object.Destroy(s_door);
            else throw new System.ArgumentException("door open|break");
        }

        private static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.position = position;
            box.transform.localScale = size;
            return box;
        }

        private static PlayerAgent Agent(SNet_Player owner, Vector3 position)
        {
            GameObject root = new GameObject("PlayerAgent " + owner.NickName);
            root.transform.position = position;
            Box("Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f)).transform.SetParent(root.transform, false);
            PlayerAgent agent = root.AddComponent<PlayerAgent>();
            agent.Owner = owner;
            PlayerManager.PlayerAgentsInLevel.Add(agent);
            return agent;
        }

        // Teammates stand in a row to the local player's left, out of the line of sight to the wall.
        private static void OnPlayerJoined(SNet_Player player)
        {
            if (s_remoteAgents.ContainsKey(player.Lookup)) return;
            s_remoteAgents[player.Lookup] = Agent(player, new Vector3(-2f - 1.5f * s_remoteAgents.Count, 0f, -1f));
        }

        private static void OnPlayerLeft(SNet_Player player)
        {
            PlayerAgent agent;
            if (!s_remoteAgents.TryGetValue(player.Lookup, out agent)) return;
            s_remoteAgents.Remove(player.Lookup);
            PlayerManager.PlayerAgentsInLevel.Remove(agent);
            Object.Destroy(agent.gameObject);
        }
    }
}
