using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Captures PNG screenshots of onboarding, the dashboard, settings, upload and error states, the small layout,
/// the close dialog, the tray menu, a 150% scaled window and the empty state into the app data folder.
/// </summary>
internal static class Screenshots
{
    public static async Task Run(ScoutApp app)
    {
        string dir = Path.Combine(SafeFs.AppDataDir, "screenshots");
        SafeFs.CreateDirectory(dir);
        // Every capture lands in the screenshots folder as scout-v1-<name>.png, so "dashboard"
        // becomes scout-v1-dashboard.png.
        string ShotPath(string name) => Path.Combine(dir, "scout-v1-" + name + ".png");

        var first = new FirstRunForm(app.Api) { StartPosition = FormStartPosition.CenterScreen };
        using (first)
        {
            first.Show();
            first.SetName("Wanderer42");
            // The delays give each window time to lay out and paint before it is captured.
            await Task.Delay(700);
            MainForm.SaveImage(first, ShotPath("onboarding"));
            // The error shown when the server refuses a name that is already taken.
            first.ShowError(new ApiException("name-taken", System.Net.HttpStatusCode.Conflict) { FromServer = true }, false);
            await Task.Delay(400);
            MainForm.SaveImage(first, ShotPath("onboarding-name-taken"));
            first.Hide();
        }
        // The app is given game data, stats, the user and journal lines before the dashboard is
        // shown, so it is not captured empty.
        app.ApplyGameDir();
        app.RefreshStats(force: true);
        await app.RefreshMe();
        app.Log(Strings.F("journal.addon", AddonBundle.Version), Theme.Ok);
        app.Log(Strings.F("journal.uploaded", Strings.When(DateTime.UtcNow), 1) + " – " + Strings.S("humor.2"), Theme.Ok);
        app.UpdateStatus();
        app.ShowWindow();

        MainForm main = app.Window;
        // The design size.
        main.ClientSize = new Size(main.LogicalToDeviceUnits(940), main.LogicalToDeviceUnits(852));
        await Task.Delay(800);
        MainForm.SaveImage(main, ShotPath("dashboard"));

        var sf = new SettingsForm(app.Settings) { StartPosition = FormStartPosition.CenterScreen };
        using (sf)
        {
            sf.Show();
            await Task.Delay(600);
            MainForm.SaveImage(sf, ShotPath("settings"));
            sf.Hide();
        }

        // The uploading state, a network error and the small window size.
        app.SimulateUploading(true);
        await Task.Delay(400);
        MainForm.SaveImage(main, ShotPath("uploading"));
        app.SimulateUploading(false);
        app.SimulateError(Strings.Error(new ApiException("network")));
        await Task.Delay(400);
        MainForm.SaveImage(main, ShotPath("error"));
        // Clear the error so the small-size capture shows the normal state.
        app.SimulateError(null);
        main.ClientSize = new Size(main.LogicalToDeviceUnits(640), main.LogicalToDeviceUnits(600));
        await Task.Delay(600);
        MainForm.SaveImage(main, ShotPath("small"));

        var dlg = new CloseDialog { StartPosition = FormStartPosition.Manual };
        using (dlg)
        {
            // Restore the design size first so the dialog is centred over the full-size window and
            // not the small one.
            main.ClientSize = new Size(main.LogicalToDeviceUnits(940), main.LogicalToDeviceUnits(852));
            dlg.Show(main);
            // Placed after Show so the dialog's real size is known: a 1000-wide window at Left 100
            // with a 400-wide dialog gives x = 100 + 300 = 400.
            dlg.Location = new Point(main.Left + (main.Width - dlg.Width) / 2, main.Top + (main.Height - dlg.Height) / 2);
            await Task.Delay(500);
            MainForm.SaveImage(dlg, ShotPath("close-dialog"));
            dlg.Hide();
        }

        // The tray menu.
        var m = app.TrayMenu;
        m.Show(new Point(main.Right - 40, main.Top + 120));
        await Task.Delay(500);
        MainForm.SaveImage(m, ShotPath("tray-menu"));
        m.Close();

        // A second main window scaled to 150%.
        var big = new MainForm(app) { StartPosition = FormStartPosition.Manual, Location = new Point(10, 10) };
        using (big)
        {
            big.Show();
            // Fonts are scaled separately from Scale, which resizes bounds but not fonts; the grid
            // fonts and row heights are set by hand below.
            ScaleFonts(big, 1.5f);
            big.Scale(new SizeF(1.5f, 1.5f));
            // Set directly in device pixels; 1410 is the 940 design width times 1.5.
            big.ClientSize = new Size(1410, 1170);
            await Task.Delay(900);
            MainForm.SaveImage(big, ShotPath("dpi150"));
            big.Hide();
        }

        app.SimulateEmpty();
        await Task.Delay(500);
        MainForm.SaveImage(main, ShotPath("empty"));
        // The run ends the app once the last capture is saved.
        app.Exit();
    }

    private static void ScaleFonts(Control c, float f)
    {
        // Children first: one without a font of its own still reads the parent's unscaled font,
        // so no font is scaled twice.
        foreach (Control child in c.Controls) ScaleFonts(child, f);
        c.Font = new Font(c.Font.FontFamily, c.Font.Size * f, c.Font.Style);
        if (c is DataGridView g)
        {
            g.ColumnHeadersDefaultCellStyle.Font = Theme.Ui(8.25f * f, FontStyle.Bold);
            g.DefaultCellStyle.Font = Theme.Ui(10 * f, FontStyle.Regular);
            // Column 0 gets a bold font and every other column a regular one.
            for (int i = 1; i < g.Columns.Count; i++) g.Columns[i].DefaultCellStyle.Font = Theme.Ui(10 * f, FontStyle.Regular);
            g.Columns[0].DefaultCellStyle.Font = Theme.Ui(10 * f, FontStyle.Bold);
            // The int cast truncates, so a 25-pixel header becomes 37, not 37.5.
            g.ColumnHeadersHeight = (int)(g.ColumnHeadersHeight * f);
            foreach (DataGridViewRow row in g.Rows) row.Height = (int)(row.Height * f);
        }
    }
}
