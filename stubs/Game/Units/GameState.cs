// Stand-in for TABS' Landfall.TABS.GameState: the GameStateManager service and its GameState (placing
// units, or the battle running). Entering the battle lets the placed units' bodies go; going back to
// placement puts the board back as the team layouts say.
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameState
    {
        PlacementState,
        BattleState
    }

    public class GameStateManager
    {
        public GameState GameState { get; private set; } = GameState.PlacementState;

        /// <summary>Starts the battle: every unit on the field is unfrozen.</summary>
        public void EnterBattleState()
        {
            if (GameState == GameState.BattleState)
            {
                return;
            }
            GameState = GameState.BattleState;
            foreach (Unit unit in Object.FindObjectsOfType<Unit>())
            {
                unit.UnfreezeBody();
            }
        }

        /// <summary>Ends the battle: the units placed on the board are placed again from the team layouts.</summary>
        public void EnterPlacementState()
        {
            bool wasBattle = GameState == GameState.BattleState;
            GameState = GameState.PlacementState;
            SandboxGameMode mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            if (wasBattle && mode != null)
            {
                mode.Brush.ResetBoard();
            }
        }
    }
}
