/*
 * Drives the app's dialogs on a real message loop: each test hooks the form's Shown event to fill
 * fields and click buttons, then shows the form through Modal, which blocks until the dialog
 * closes. After the dialog returns, the test repeats what the program does with its result, such
 * as saving the contributor or remembering the close choice. It then checks settings, the key
 * store and the requests that the scripted TestHandler recorded. Controls are found by walking the
 * control tree with Find, so the tests depend on texts, colours and styles such as Theme.Err.
 * English is applied before every test so that texts can be compared with Strings.S.
 */
using System.Net;
using System.Windows.Forms;
using ForeverScout.Core;

namespace ForeverScout.Tests;

/// <summary>The dialogs, driven as a user would: shown modally, filled in, a button clicked.</summary>
[Collection("Process")]
public class FormsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose removes it.
    /// </summary>
    readonly TempDir _tmp = new();

    /// <summary>
    /// Strings.S and Strings.Error depend on the language, which is process-wide state, so English
    /// is set anew for each test.
    /// </summary>
    public FormsTests() => Strings.Apply("en");

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public void FirstRunRegistersTheNameAndProgramStoresKeyAndContributor()
    {
        var s = Settings.Load(_tmp["app"]);
        // The scripted server gives the same registration reply to every request, so id 7 and
        // key-7 are what the form and ContributorStore must pass on.
        var server = new TestHandler(_ => TestHandler.Json("""{"id":7,"key":"key-7","name":"Wanderer42"}"""));
        using var api = new ApiClient(null, server);
        using var first = new FirstRunForm(api);
        // The name is padded with spaces, and the request body checked below holds it without
        // them, so the form trims the name before sending it.
        first.Shown += (_, _) => { first.SetName(" Wanderer42 "); Click(first.AcceptButton); };

        Assert.Equal(DialogResult.OK, Modal(first));
        // What Program.Main does with the result.
        ContributorStore.Save(first.Result!, api, s, key => KeyStore.Save(key));

        Assert.Equal("{\"name\":\"Wanderer42\"}", server.Body("/api/bidrag/registrera"));
        Assert.Equal("key-7", KeyStore.Load());
        var saved = Settings.Load(_tmp["app"]);
        // Reloading the settings from disk proves that ContributorStore wrote the id and name, not
        // just set them in memory.
        Assert.Equal(("7", "Wanderer42"), (saved.ContributorId, saved.ContributorName));
    }

    [Fact]
    public void FirstRunShowsARefusedNameAndStaysOpen()
    {
        Settings.Load(_tmp["app"]);
        // Every request gets a 409 with code name-taken, so registration is refused.
        var server = new TestHandler(_ => TestHandler.Json("""{"code":"name-taken"}""", HttpStatusCode.Conflict));
        using var api = new ApiClient(null, server);
        using var first = new FirstRunForm(api);
        string? error = null;
        first.Shown += (_, _) => { first.SetName("Taken"); Click(first.AcceptButton); };
        // Once the answer is in and the button is back, the error is read and the dialog left.
        var poll = new System.Windows.Forms.Timer { Interval = 50 };
        poll.Tick += (_, _) =>
        {
            // A recorded request alone does not mean the reply was handled; the accept button
            // being enabled again is taken as that sign.
            if (server.Sent.Count == 0 || !((Button)first.AcceptButton).Enabled) return;
            poll.Stop();
            // The error is the label drawn in Theme.Err.
            error = Find<Label>(first).First(l => l.ForeColor == Theme.Err).Text;
            Click(first.CancelButton);
        };
        poll.Start();

        // Cancel shows that the dialog stayed open after the refusal until the test cancelled it.
        Assert.Equal(DialogResult.Cancel, Modal(first));
        poll.Dispose();
        Assert.Null(first.Result);
        // The shown text must equal what Strings.Error gives for the same server code and status,
        // so the form uses the shared error wording.
        Assert.Equal(Strings.Error(new ApiException("name-taken", HttpStatusCode.Conflict) { FromServer = true }), error);
        Assert.Null(KeyStore.Load());
    }

    [Fact]
    public void SettingsSaveRefusesAnUnusableFolderThenStoresFolderAndSwitches()
    {
        var s = Settings.Load(_tmp["app"]);
        // Only _forever_/Interface is created; that is enough for the form to accept the folder,
        // while nothing-here does not exist at all.
        _tmp.Dir("Game/_forever_/Interface");
        var game = _tmp["Game/_forever_"];
        using var form = new SettingsForm(s);
        // The folder field is taken to be the first combo box whose text can be edited (DropDown
        // style).
        var dir = Find<ComboBox>(form).First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
        var hotfix = Find<CheckBox>(form).First(c => c.Text == Strings.S("set.hotfix"));
        var auction = Find<CheckBox>(form).First(c => c.Text == Strings.S("set.auction"));
        string? refused = null;
        // Both attempts run in one Shown handler: the refusal of the first Click can be read at
        // once, and then the valid folder is entered and accepted.
        form.Shown += (_, _) =>
        {
            dir.Text = _tmp["nothing-here"];
            Click(form.AcceptButton);
            refused = Find<Label>(form).First(l => l.ForeColor == Theme.Err).Text;
            dir.Text = game;
            // Each box is flipped from its loaded value, so the saved values show that the form
            // wrote them; the expected (false, true) means they loaded as true and false.
            hotfix.Checked = !s.UploadHotfix;
            auction.Checked = !s.ShareAuctionPrices;
            Click(form.AcceptButton);
        };

        Assert.Equal(DialogResult.OK, Modal(form));
        Assert.Equal(Strings.S("pick.invalid"), refused);
        var saved = Settings.Load(_tmp["app"]);
        // The stored folder is the normalized form of the path that was typed, and it is marked as
        // confirmed.
        Assert.Equal(SafeFs.Normalize(game), saved.GameDir);
        Assert.True(saved.IsGameDirConfirmed());
        Assert.Equal((false, true), (saved.UploadHotfix, saved.ShareAuctionPrices));
    }

    [Theory]
    [InlineData("close.tray", true, CloseDecision.Tray, CloseDecision.Tray)]
    [InlineData("close.exit", true, CloseDecision.Exit, CloseDecision.Exit)]
    [InlineData("close.exit", false, CloseDecision.Exit, CloseDecision.Ask)]
    public void CloseDialogAnswerIsRememberedOnlyWithTheBox(string button, bool dontAsk, CloseDecision chosen, CloseDecision next)
    {
        var s = new Settings();
        using var dlg = new CloseDialog();
        dlg.Shown += (_, _) =>
        {
            // The dialog has exactly one checkbox; Single throws otherwise.
            Find<CheckBox>(dlg).Single().Checked = dontAsk;
            Find<Button>(dlg).First(b => b.Text == Strings.S(button)).PerformClick();
        };

        Assert.Equal(DialogResult.OK, Modal(dlg));
        // What MainForm does with the answer.
        CloseBehavior.Remember(s, dlg.Choice, dlg.DontAskAgain);
        Assert.Equal(chosen, dlg.Choice);
        // For a close by the user, Decide returns the remembered choice, or Ask when nothing was
        // remembered, as in the row without the box.
        Assert.Equal(next, CloseBehavior.Decide(CloseCause.UserClosing, false, s));
    }

    [Fact]
    public void ClosingTheCloseDialogByItsFrameCancelsAndIsNotRemembered()
    {
        var s = new Settings();
        using var dlg = new CloseDialog();
        // Closing through Close instead of a button gives the choice Cancel, and even with the box
        // ticked, remembering Cancel leaves the next decision at Ask.
        dlg.Shown += (_, _) => { Find<CheckBox>(dlg).Single().Checked = true; dlg.Close(); };
        Assert.Equal(DialogResult.Cancel, Modal(dlg));
        Assert.Equal(CloseDecision.Cancel, dlg.Choice);
        CloseBehavior.Remember(s, dlg.Choice, dlg.DontAskAgain);
        Assert.Equal(CloseDecision.Ask, CloseBehavior.Decide(CloseCause.UserClosing, false, s));
    }

    [Fact]
    public void ANewJournalLineReleasesTheCardsOldLines()
    {
        using var api = new ApiClient();
        using var app = new ScoutApp(Settings.Load(_tmp["app"]), api);
        app.ShowWindow();
        using var main = app.Window!;
        // Before any log line, the journal shows a single placeholder line with a bullet prefix.
        var waiting = Find<Label>(main).Single(l => l.Text == "● " + Strings.S("journal.waiting"));
        app.Log("one more", Theme.Ok);
        // The first real line disposes the placeholder control rather than just hiding it.
        Assert.True(waiting.IsDisposed);
        Assert.Contains(Find<Label>(main), l => l.Text == "● one more");
    }

    /// <summary>ShowDialog, closed after 20 seconds should the test's clicks not close it.</summary>
    static DialogResult Modal(Form form)
    {
        // ShowDialog runs its own message loop, which still fires WinForms timers, so this guard
        // closes a dialog that the test's clicks left open instead of letting the test hang.
        using var guard = new System.Windows.Forms.Timer { Interval = 20000 };
        guard.Tick += (_, _) => { guard.Stop(); form.Close(); };
        guard.Start();
        return form.ShowDialog();
    }

    /// <summary>
    /// The cast assumes that accept and cancel buttons are Buttons; any other IButtonControl would
    /// throw here.
    /// </summary>
    static void Click(IButtonControl? button) => ((Button)button!).PerformClick();

    /// <summary>
    /// Depth first: each child comes before its descendants, and then the results are filtered by
    /// type. The query runs lazily, so each enumeration sees the current controls.
    /// </summary>
    static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => Find<T>(c).Prepend(c)).OfType<T>();
}
