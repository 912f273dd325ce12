// Stand-in for GTFO's GameStateManager and eGameStateName: the current game state and a static event fired on every change.
using System;

public enum eGameStateName
{
    NoLobby,
    Lobby,
    PrepareLevel,
    LoadLevel,
    ReadyForBuild,
    BuildLevel,
    Generating,
    ReadyToStopElevatorRide,
    StopElevatorRide,
    ReadyToStartLevel,
    InLevel,
}

public class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.Lobby;

    /// <summary>Fired with (old state, new state) after every change.</summary>
    public static event Action<eGameStateName, eGameStateName> OnGameStateChanged;

    /// <summary>Host-facing: moves the game to a state as the game does.</summary>
    public static void ChangeState(eGameStateName state)
    {
        eGameStateName old = CurrentStateName;
        if (old == state) return;
        CurrentStateName = state;
        OnGameStateChanged?.Invoke(old, state);
    }
}
