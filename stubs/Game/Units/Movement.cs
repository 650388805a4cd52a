// Stand-in for TABS' locomotion components on a unit: MovementHandler (walks toward the target),
// WheelMovementHandler (drives a vehicle), Balance (keeps the body upright) and StepHandler (moves the
// legs). Physics and AI are not simulated, so they hold nothing but their enabled state, which the game
// and the plug-in switch to stop a unit from moving.
using UnityEngine;

namespace Landfall.TABS
{
    public class MovementHandler : MonoBehaviour
    {
    }

    public class WheelMovementHandler : MonoBehaviour
    {
    }

    public class Balance : MonoBehaviour
    {
    }

    public class StepHandler : MonoBehaviour
    {
    }
}
