using ForeverScout.Core;

namespace ForeverScout.Tests;

public class CloseBehaviorTests
{
    [Fact]
    public void UserCloseAsksUntilAChoiceIsRemembered()
    {
        var s = new Settings();
        Assert.Equal(CloseDecision.Ask, CloseBehavior.Decide(CloseCause.UserClosing, false, s));
        CloseBehavior.Remember(s, CloseDecision.Tray, dontAskAgain: true);
        Assert.Equal(CloseDecision.Tray, CloseBehavior.Decide(CloseCause.UserClosing, false, s));
        Assert.Equal(CloseDecision.Exit, CloseBehavior.Decide(CloseCause.WindowsShutDown, false, s));
    }
}
