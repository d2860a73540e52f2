using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Asks what should happen when the user clicks X with a session running:
/// close, keep running in the tray, or cancel.
/// </summary>
internal sealed class CloseDialog : Form
{
    public CloseDecision Choice { get; private set; }
    /// <summary>
    /// Valid once the dialog has closed.
    /// </summary>
    public bool DontAskAgain => _dontAsk.Checked;

    private readonly CheckBox _dontAsk;

    private void Done(CloseDecision d)
    {
        // Close and Tray both return OK, so callers must read Choice to tell them apart. Only
        // Cancel maps to DialogResult.Cancel.
        Choice = d; DialogResult = d == CloseDecision.Cancel ? DialogResult.Cancel : DialogResult.OK; Close();
    }

    private void OnCloseClicked(object sender, EventArgs e) { Done(CloseDecision.Exit); }
    private void OnTrayClicked(object sender, EventArgs e) { Done(CloseDecision.Tray); }
    private void OnCancelClicked(object sender, EventArgs e) { Done(CloseDecision.Cancel); }
    private void OnHandleCreated(object sender, EventArgs e) { Theme.DarkTitleBar(this); }
}
