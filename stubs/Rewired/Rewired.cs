// Stand-in for Rewired (the game's input library): a custom controller whose buttons and axes a
// plug-in sets, read by the game as a player's input.
namespace Rewired
{
    public class CustomController { }
}
