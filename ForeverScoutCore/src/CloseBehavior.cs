namespace ForeverScout.Core;

/// <summary>
/// Closing the last window means one of two things: leave, or stay alive in the tray. An explicit exit
/// request and every close not caused by the user always leave. For a user close, the remembered choice
/// applies, or the user is asked.
/// </summary>
public static class CloseBehavior
{
    public static CloseDecision Decide(CloseCause cause, bool exitRequested, Settings settings)
    {
        // An explicit exit request always exits, before any other rule.
        if (exitRequested) return CloseDecision.Exit;
        // Only a user close can keep the app in the tray.
        if (cause != CloseCause.UserClosing) return CloseDecision.Exit;   // e.g. the session is ending
        if (!settings.DontAskOnClose) return CloseDecision.Ask;
        // Any stored action other than "exit", an unknown value included, means tray.
        return settings.CloseAction == "exit" ? CloseDecision.Exit : CloseDecision.Tray;
    }

    /// <summary>
    /// Persists what the window's checkbox asked for. Only an explicit decision may be remembered:
    /// 'Ask' or 'Cancel' in combination with the box set must not write an action that was never chosen.
    /// </summary>
    public static void Remember(Settings settings, CloseDecision choice, bool dontAskAgain)
    {
        // Nothing is written when the box is unchecked, so an earlier choice stays in force.
        if (!dontAskAgain || choice is CloseDecision.Ask or CloseDecision.Cancel) return;
        settings.DontAskOnClose = true;
        settings.CloseAction = choice == CloseDecision.Exit ? "exit" : "tray";
    }
}
