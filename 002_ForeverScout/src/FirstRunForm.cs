using ForeverScout.Core;

namespace ForeverScout;

// SKELETON: to be written.
internal sealed class FirstRunForm : Form
{
    public FirstRunForm(ApiClient api) => throw new NotImplementedException();
    public Contributor? Result => throw new NotImplementedException();
    public bool StartWithWindows => throw new NotImplementedException();
    public void SetName(string name) => throw new NotImplementedException();
    public void ShowError(Exception error, bool flag) => throw new NotImplementedException();
}
