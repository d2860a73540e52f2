using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Exceptions must never close the app.
///
/// UI-thread exceptions are caught by the message loop and handed to the
/// ThreadException handler, which logs them and reports them in the journal.
/// Fatal and unobserved task exceptions are only logged.
/// </summary>
internal static class CrashGuard
{
    /// <summary>
    /// Guards against reentrance while an exception is being reported.
    /// </summary>
    private static bool _inHandler;

    /// <summary>Unexpected exceptions observed this session.</summary>
    public static int Count { get; private set; }

    public static void Install(Func<ScoutApp?> app)
    {
        _app = app;
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the app.
        // WinForms requires this before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => OnUiException(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The runtime is terminating on this thread. Do not touch UI: the
            // log line is the whole job, and it is enough for the next start.
            if (e.ExceptionObject is Exception ex)
                UploadLog.Append("crash", 0, "-", CrashReport.Describe(ex));
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            UploadLog.Append("error", 0, "-", "unobserved task: " + CrashReport.Describe(e.Exception));
            // Marking it observed keeps the runtime from escalating it.
            e.SetObserved();
        };
        // Mono's BeginInvoke keeps a thrown exception in its IAsyncResult instead of raising it as
        // Windows does, so posted work (async void handlers, awaits on the UI thread) would fail unseen.
        if (OnMono)
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new PostGuard(new WindowsFormsSynchronizationContext()));
        }
    }

    private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>Work for Control.BeginInvoke: Mono keeps what it throws in the IAsyncResult, so there a
    /// throw is handed to ThreadException here, as Windows' message loop does.</summary>
    public static Action Guard(Action a) => !OnMono ? a : () =>
    {
        try { a(); } catch (Exception ex) { Application.OnThreadException(ex); }
    };

    /// <summary>The UI thread's context under Mono: posted work that throws goes to ThreadException.</summary>
    private sealed class PostGuard(SynchronizationContext inner) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => inner.Post(s => Guard(() => d(s))(), state);
        public override void Send(SendOrPostCallback d, object? state) => inner.Send(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    private static void OnUiException(Exception ex)
    {
        Count++;
        // Logged before the reentrance check, so nested exceptions are still recorded.
        UploadLog.Append("error", 0, "-", CrashReport.Describe(ex));   // first: the reason, always
        // The reporting path itself must never throw out.
        if (_inHandler) return;
        _inHandler = true;
        try
        {
            // Mono lets go of the mouse only after a click handler returns: one that threw would
            // keep every later click of the whole display.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) ReleaseCapture(f);
            var app = _app();
            // Nothing is shown while exiting. The throttle reports a signature once a minute, and
            // two suppressed repeats show as "×3".
            if (app is { IsExiting: false } &&
                Journal.ShouldReport(CrashReport.Signature(ex), DateTime.UtcNow, out var suppressed))
            {
                app.Log(Strings.F("journal.internal", Strings.When(DateTime.UtcNow),
                    ex.GetType().Name + (suppressed > 0 ? $" ×{suppressed + 1}" : "")), Theme.Err);
            }
        }
        catch (Exception e)
        {
            UploadLog.Append("error", 0, "-", "while reporting: " + CrashReport.Describe(e));
        }
        finally { _inHandler = false; }
    }

    private static void ReleaseCapture(Control c)
    {
        if (c.Capture) c.Capture = false;
        foreach (Control child in c.Controls) ReleaseCapture(child);
    }

    private static readonly ErrorThrottle Journal = new(TimeSpan.FromMinutes(1));
    /// <summary>
    /// Returns null until Install replaces it, so calling it never needs a null check.
    /// </summary>
    private static Func<ScoutApp?> _app = () => null;
}
