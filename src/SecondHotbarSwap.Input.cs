/*
 * Reports whether the configured swap shortcut went down this frame.
 */
namespace SecondHotbarSwap;

public partial class Plugin
{
    private static bool SwapKeyDown()
    {
        return swapKey!.Value.IsDown();
    }
}
