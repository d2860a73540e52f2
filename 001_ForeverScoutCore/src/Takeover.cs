namespace ForeverScout.Core;

/// <summary>
/// Possible outcomes when a running instance is asked to take over.
/// </summary>
public enum TakeoverOutcome { TakeOver, Shown, NoAnswer }

public enum CloseDecision { Exit, Tray, Ask }

public enum CloseCause { UserClosing, WindowsShutDown, TaskManagerClosing, ApplicationExit, Other }

public enum TakeoverDecision { Show, Exit }
