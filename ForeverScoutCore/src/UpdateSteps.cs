/*
 * Holds six fixed string labels, one per update step: download, stage, the swap's delete and two
 * moves, then restart.
 */
namespace ForeverScout.Core;

/// <summary>Stable labels for the update steps.</summary>
public static class UpdateSteps
{
    public const string Download = "download";
    public const string Stage = "stage";
    public const string SwapDelete = "swap-delete";
    public const string SwapMove1 = "swap-move1";
    public const string SwapMove2 = "swap-move2";
    public const string Restart = "restart";
}
