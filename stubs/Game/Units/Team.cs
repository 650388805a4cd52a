// Stand-in for TABS' Landfall.TABS.Team: the two sides of a battle.
namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue
    }
}
