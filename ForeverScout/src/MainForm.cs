using ForeverScout.Core;

namespace ForeverScout;

/// <summary>The window. The uploader is a utility: this screen answers one question — am I uploading? —
/// and it is never the thing that keeps the app alive. Closing it goes to the tray; the scan keeps running.</summary>
internal sealed class MainForm : Form
{
    private readonly ScoutApp _app;

    private readonly ContextMenuStrip _gearMenu = DarkMenuRenderer.NewMenu();

    private readonly Label _who = new() { AutoSize = true, Font = Theme.Ui(9.5f), ForeColor = ColorTranslator.FromHtml("#C6B8AC"), BackColor = Color.Transparent, Margin = new Padding(2, 2, 0, 0) };
    private readonly Button _upload = Theme.GoldButton("↑  " + Strings.S("upload"));
    private readonly Button _gear = Theme.QuietButton("⚙");

    private readonly Label _statCollected = StatValue(Theme.Text);
    private readonly Label _statLast = StatValue(Theme.Ok);
    private readonly Label _statPoints = StatValue(ColorTranslator.FromHtml("#F6C766"));
    private readonly Pill _addonPill = new();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// One entry per DataKind, indexed by grid row. This works because StyleGrid adds the rows in
    /// Enum.GetValues order. ShowStats fills it, and CellFormatting reads it to colour the status
    /// column.
    /// </summary>
    private readonly (string Text, Color Color)[] _rowStatus = new (string, Color)[Enum.GetValues<DataKind>().Length];

    // The contribution card
    private readonly Label _points = BigNumber(ColorTranslator.FromHtml("#F4C15B"));
    private readonly Label _rank = BigNumber(Theme.Text);
    private readonly Label _confirmedCount = BigNumber(Theme.Ok);
    private readonly Label _accepted = BigNumber(Theme.Text);
    private readonly FlowLayoutPanel _mineDetail = Stack();
    private readonly FlowLayoutPanel _journal = Stack();
    private readonly Label _noticeTitle = new() { AutoSize = true, Font = Theme.Ui(10.5f, FontStyle.Bold), ForeColor = Theme.GoldHi, BackColor = Color.Transparent, Margin = Padding.Empty, MaximumSize = new Size(520, 0) };
    private readonly Label _noticeBody = new() { AutoSize = true, MaximumSize = new Size(520, 0), Font = Theme.Ui(9.75f), ForeColor = Theme.Text, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
    private readonly Label _pics = new() { AutoSize = true, Font = Theme.Ui(9.5f), ForeColor = Theme.Muted, BackColor = Color.Transparent, Margin = new Padding(2, 0, 10, 0) };
    private readonly LinkLabel _picsLink = new() { AutoSize = true, Font = Theme.Ui(9.5f, FontStyle.Bold), LinkColor = Theme.Gold, ActiveLinkColor = Theme.GoldHi, VisitedLinkColor = Theme.Gold, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent, Margin = Padding.Empty };
    private readonly Label _pending = new() { AutoSize = true, MaximumSize = new Size(460, 0), Font = Theme.Ui(9.5f), ForeColor = Theme.GoldHi, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 0), Visible = false };

    private readonly Label _footAddon = FootLabel();
    private readonly Label _footUpload = FootLabel();
    private readonly Label _footNext = FootLabel();

    // The lower cards stack on narrow windows instead of sitting side by side.
    private const int NarrowWidth = 760;
    private TableLayoutPanel? _lower;
    private RoundedPanel? _help;
    private RoundedPanel? _notice;
    private TableLayoutPanel _stats = null!;
    private readonly System.Windows.Forms.Timer _flashTimer = new() { Interval = 6000 };
    private string? _flash;
    private bool _hiding;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

    public MainForm(ScoutApp app)
    {
        _app = app;
        Text = "Forever Scout";
        Icon = Theme.AppIcon;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Ui(10);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(940, 852);
        MinimumSize = new Size(620, 560);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        BuildLayout();
        BuildGearMenu();
        HandleCreated += (_, _) => Theme.DarkTitleBar(this);
        // Minimising never leaves a taskbar button; it goes to the tray. Any other size change
        // re-runs the narrow/wide layout.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) HideToTray(); else Reflow(); };
        FormClosing += OnClosing;
        // The flash text lasts one timer period. Clearing it and redrawing returns the footer to
        // the normal status.
        _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); _flash = null; ShowStatus(); };

        // F5: upload now.
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.F5)
            {
                // Marked handled so F5 does not also reach the focused control.
                e.Handled = true;
                await _app.UploadNow();
            }
        };

        // Each Show method reads current app state, so the window opens consistent even if no data
        // has arrived. Reflow last applies the breakpoint to the initial size.
        ShowStats();           // Empty rows before any data has arrived
        ShowContribution();
        ShowJournal();
        ShowStatus();
        ShowNotice();
        Reflow();
    }

    private void BuildLayout()
    {
        // Brand, and the two controls that belong to the application as a whole. The line under it separates
        // the header from the body.
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Theme.Bg2,
            Padding = new Padding(20, 12, 20, 12),
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var logo = Theme.Logo(104);
        logo.Margin = new Padding(0, 0, 14, 0);

        var brand = Stack();
        brand.Anchor = AnchorStyles.Left;
        brand.Controls.Add(new Label { Text = "Forever Scout", AutoSize = true, Font = Theme.Display(18), ForeColor = Theme.Text, BackColor = Color.Transparent, Margin = Padding.Empty });
        brand.Controls.Add(_who);

        var toolbar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, BackColor = Color.Transparent, Margin = Padding.Empty };
        _upload.Margin = new Padding(0, 0, 8, 0);
        _upload.AccessibleName = Strings.S("upload");
        _gear.Font = new Font("Segoe UI Symbol", 12);
        _gear.AccessibleName = Strings.S("set.title");
        _gear.Margin = Padding.Empty;
        toolbar.Controls.Add(_upload);
        toolbar.Controls.Add(_gear);

        header.Controls.Add(logo, 0, 0);
        header.Controls.Add(brand, 1, 0);
        header.Controls.Add(toolbar, 2, 0);

        var headerLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Line };

        // Body: a single scrollable column. When the window is shorter than the content it scrolls; the grid
        // gets a fixed row height.
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            BackColor = Theme.Bg,
            Padding = new Padding(22, 18, 22, 14),
            AutoScroll = true,
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                         // Notice
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                         // Help
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                         // Status cards
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                         // My pictures
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));                                         // Overview heading
        // The grid row has a fixed height, so the body scrolls rather than the grid stretching or
        // collapsing. The 304 logical units are scaled for DPI.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, this.LogicalToDeviceUnits(304)));         // The grid: fixed
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var stats = _stats = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 8)
        };
        // Three equal columns, so the three stat cards keep the same width at any window size.
        for (var i = 0; i < 3; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        stats.Controls.Add(StatCard(Strings.S("dash.stat.collected"), _statCollected), 0, 0);
        stats.Controls.Add(StatCard(Strings.S("dash.stat.last"), _statLast), 1, 0);
        stats.Controls.Add(StatCard(Strings.S("dash.stat.points"), _statPoints), 2, 0);

        // My uploaded pictures, one line above the table, with a link to the account's pictures page.
        var picsLine = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 10),
        };
        _picsLink.Text = Strings.S("pics.mine") + " ›";
        _picsLink.AccessibleName = Strings.S("pics.mine");
        _picsLink.LinkClicked += (_, _) => Links.Open(_app.Api, Links.Pictures(_app.Api));
        picsLine.Controls.Add(_pics);
        picsLine.Controls.Add(_picsLink);

        // The notice is a slot, not a card: laid out in the column above the help card, hidden until a
        // notice arrives.
        _notice = NoticeCard();
        _help = HelpCard();
        body.Controls.Add(_notice, 0, 0);
        body.Controls.Add(_help, 0, 1);
        body.Controls.Add(stats, 0, 2);
        body.Controls.Add(picsLine, 0, 3);

        // The heading row: the table title on the left, the add-on pill on the right.
        var tableHead = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 8) };
        tableHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tableHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var titles = Stack();
        titles.Controls.Add(new Label { Text = Strings.S("dash.table.title"), AutoSize = true, Font = Theme.Display(15), ForeColor = Theme.Text, BackColor = Color.Transparent, Margin = Padding.Empty });
        titles.Controls.Add(new Label { Text = Strings.S("dash.table.sub"), AutoSize = true, Font = Theme.Ui(9), ForeColor = Theme.Muted, BackColor = Color.Transparent, Margin = new Padding(0, 3, 0, 0) });

        _addonPill.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        tableHead.Controls.Add(titles, 0, 0);
        tableHead.Controls.Add(_addonPill, 1, 0);
        body.Controls.Add(tableHead, 0, 4);

        StyleGrid();
        // The grid sits in a rounded frame with its own tone and border.
        var gridFrame = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            FillColor = ColorTranslator.FromHtml("#201B20"),
            BorderColor = ColorTranslator.FromHtml("#4B3D41"),
            Radius = 8,
            Padding = new Padding(1),
            Margin = new Padding(0, 0, 0, 14),
        };
        gridFrame.Controls.Add(_grid);
        body.Controls.Add(gridFrame, 0, 5);

        // "My contribution" and "Recent activity", side by side. Narrow windows stack them (see Reflow).
        _lower = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty };
        _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        _lower.Controls.Add(MineCard(), 0, 0);
        _lower.Controls.Add(JournalCard(), 1, 0);
        body.Controls.Add(_lower, 0, 6);

        // Footer.
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 3,
            BackColor = Theme.Footer,
            Padding = new Padding(20, 9, 20, 9),
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _footUpload.Anchor = AnchorStyles.None;
        _footNext.Anchor = AnchorStyles.Right;
        footer.Controls.Add(_footAddon, 0, 0);
        footer.Controls.Add(_footUpload, 1, 0);
        footer.Controls.Add(_footNext, 2, 0);

        var footerLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ColorTranslator.FromHtml("#352B31") };

        // With docking, the control added last is docked first. Adding body (Fill) first lets it
        // take only what remains. Adding header after headerLine puts the header at the very top
        // with its line below it. The same rule places the footer below its line.
        Controls.Add(body);
        Controls.Add(headerLine);
        Controls.Add(header);
        Controls.Add(footerLine);
        Controls.Add(footer);

        _upload.Click += async (_, _) => await _app.UploadNow();

        // The gear is a menu, right-aligned under the button.
        _gear.Click += (_, _) => _gearMenu.Show(_gear, new Point(_gear.Width - _gearMenu.Width, _gear.Height));
    }

    private static RoundedPanel StatCard(string caption, Label value)
    {
        // A caption above the number says what the number counts.
        var card = new RoundedPanel { FillColor = Theme.Surface, BorderColor = ColorTranslator.FromHtml("#4D3B3C"), Radius = 9, Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(14, 12, 14, 12), Margin = new Padding(0, 0, 10, 0) };
        var stack = Stack();
        stack.Controls.Add(new Label { Text = caption.ToUpper(Strings.Culture), AutoSize = true, Font = Theme.Ui(8.25f), ForeColor = ColorTranslator.FromHtml("#D0BEB2"), BackColor = Color.Transparent, Margin = Padding.Empty });
        stack.Controls.Add(value);
        card.Controls.Add(stack);
        return card;
    }

    // A card shown only when there is something to say. Hidden is the resting state. Text only: no link,
    // no button.
    private static RoundedPanel HelpCard()
    {
        var card = new RoundedPanel { FillColor = ColorTranslator.FromHtml("#2E2619"), BorderColor = Theme.Gold, Radius = 10, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16, 12, 16, 12), Margin = new Padding(0, 0, 0, 14), Visible = false };
        var stack = Stack();
        stack.Controls.Add(new Label { Text = Strings.S("help.nosv.title"), AutoSize = true, Font = Theme.Ui(10.5f, FontStyle.Bold), ForeColor = Theme.GoldHi, BackColor = Color.Transparent, Margin = Padding.Empty });
        stack.Controls.Add(new Label { Text = Strings.S("help.nosv.body"), AutoSize = true, MaximumSize = new Size(520, 0), Font = Theme.Ui(9.75f), ForeColor = Theme.Text, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) });
        card.Controls.Add(stack);
        return card;
    }

    // The notice: a card like the help card. Title and body only.
    private RoundedPanel NoticeCard()
    {
        var card = new RoundedPanel { FillColor = ColorTranslator.FromHtml("#2E2619"), BorderColor = Theme.Gold, Radius = 10, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16, 12, 16, 12), Margin = new Padding(0, 0, 0, 14), Visible = false };
        var stack = Stack();
        stack.Controls.Add(_noticeTitle);
        stack.Controls.Add(_noticeBody);
        card.Controls.Add(stack);
        return card;
    }

    // The account at a glance: total points, rank, how many finds were confirmed and accepted.
    private RoundedPanel MineCard()
    {
        var card = Card();
        card.Margin = new Padding(0, 0, 12, 0);
        var stack = Stack();
        stack.Controls.Add(new SmallTitle(Strings.S("mine")));

        var numbers = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 6), MaximumSize = new Size(520, 0) };
        numbers.Controls.Add(Num(_points, Strings.S("points")));
        numbers.Controls.Add(Num(_rank, Strings.S("rank")));
        numbers.Controls.Add(Num(_confirmedCount, Strings.S("mine.confirmed")));
        numbers.Controls.Add(Num(_accepted, Strings.S("mine.accepted")));
        stack.Controls.Add(numbers);

        stack.Controls.Add(_mineDetail);
        stack.Controls.Add(_pending);
        stack.Controls.Add(new Label { Text = Strings.S("mine.hint"), AutoSize = true, MaximumSize = new Size(460, 0), Font = Theme.Ui(8.5f), ForeColor = Theme.Faint, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 0) });
        card.Controls.Add(stack);
        return card;
    }

    private RoundedPanel JournalCard()
    {
        var card = Card();
        var stack = Stack();
        stack.Controls.Add(new SmallTitle(Strings.S("journal.title")));
        stack.Controls.Add(_journal);
        card.Controls.Add(stack);
        return card;
    }

    // The number and what it counts, one above the other.
    private static Control Num(Label value, string caption)
    {
        var stack = Stack();
        stack.Margin = new Padding(0, 0, 22, 4);
        value.Margin = Padding.Empty;
        stack.Controls.Add(value);
        stack.Controls.Add(new Label
        {
            Text = caption.ToUpper(Strings.Culture),
            AutoSize = true,
            Font = Theme.Ui(7.75f, FontStyle.Bold),
            ForeColor = Theme.Faint,
            BackColor = Color.Transparent,
            Margin = new Padding(1, 0, 0, 0),
        });
        return stack;
    }

    private void StyleGrid()
    {
        // Minimum widths are given in logical units and scaled through the grid, so narrow columns
        // stay legible at high DPI.
        DataGridViewTextBoxColumn NewCol(string key, int fill, int min = 60) => new()
        {
            HeaderText = Strings.S(key).ToUpper(Strings.Culture),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = fill,
            MinimumWidth = _grid.LogicalToDeviceUnits(min),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = _grid.AllowUserToResizeColumns = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.BackgroundColor = ColorTranslator.FromHtml("#201B20"); // The frame's tone: no default system-colour fill around the grid
        _grid.GridColor = Theme.LineSoft;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = _grid.LogicalToDeviceUnits(36);
        _grid.RowTemplate.Height = _grid.LogicalToDeviceUnits(36);
        _grid.ScrollBars = ScrollBars.Vertical;
        _grid.StandardTab = true;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.TableHead,
            ForeColor = ColorTranslator.FromHtml("#C3AE99"),
            SelectionBackColor = Theme.TableHead,
            SelectionForeColor = ColorTranslator.FromHtml("#C3AE99"),
            Font = Theme.Ui(8.25f, FontStyle.Bold),
            Padding = new Padding(10, 0, 10, 0),
        };
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = ColorTranslator.FromHtml("#201B20"),
            ForeColor = Theme.Text,
            SelectionBackColor = Theme.Surface2,
            SelectionForeColor = Theme.Text,
            Font = Theme.Ui(10),
            Padding = new Padding(10, 0, 10, 0),
        };

        _grid.Columns.Add(NewCol("col.type", 22, 110));
        _grid.Columns.Add(NewCol("col.count", 10, 60));
        _grid.Columns.Add(NewCol("col.size", 11, 60));
        _grid.Columns.Add(NewCol("col.status", 21, 130));
        _grid.Columns.Add(NewCol("col.desc", 40, 120));
        // The type column is bold so it reads as the row label.
        _grid.Columns[0].DefaultCellStyle.Font = Theme.Ui(10, FontStyle.Bold);

        _grid.CellFormatting += (_, e) =>
        {
            // A row index of -1 is the header row, which keeps its own header style. A null
            // CellStyle leaves nothing to set.
            if (e.RowIndex < 0 || e.CellStyle is not { } style) return;
            // The colour follows the column's job: the status column carries the signal, count and size share
            // a warm cream, the description is muted.
            style.ForeColor = e.ColumnIndex switch
            {
                1 or 2 => ColorTranslator.FromHtml("#F2D6A2"), // Count and size: a warm cream family, neither gold nor gray
                3 => e.RowIndex < _rowStatus.Length ? _rowStatus[e.RowIndex].Color : Theme.Text,
                4 => Theme.Muted,
                _ => Theme.Text,
            };
            // The selected row keeps the same colour as the unselected one, so the status signal
            // stays readable when a row is highlighted.
            style.SelectionForeColor = style.ForeColor;
        };

        // Row i is the i-th DataKind value. ShowStats and _rowStatus rely on this order, so rows
        // must never be sorted, inserted or removed.
        foreach (var kind in Enum.GetValues<DataKind>())
            _grid.Rows.Add(Strings.Kind(kind), "0", "–", "", Strings.Desc(kind));

        // It is a list, not an editor: a selection is cleared unless the grid has focus, and when focus leaves.
        _grid.SelectionChanged += (_, _) => { if (!_grid.Focused) _grid.ClearSelection(); };
        _grid.Leave += (_, _) => _grid.ClearSelection();
    }

    private void BuildGearMenu()
    {
        _gearMenu.Items.Add(Strings.S("menu.settings"), null, (_, _) => _app.OpenSettings());
        _gearMenu.Items.Add(Strings.S("menu.payload"), null, (_, _) => _app.ShowPayload());
        _gearMenu.Items.Add(Strings.S("menu.update"), null, async (_, _) => await _app.CheckUpdates(true));
        _gearMenu.Items.Add(Strings.S("menu.login"), null, async (_, _) => await _app.LinkWithBrowser(this));
        _gearMenu.Items.Add(new ToolStripSeparator());
        _gearMenu.Items.Add(Strings.S("menu.guide"), null, (_, _) => Links.Open(_app.Api, Links.Guide(_app.Api)));
        _gearMenu.Items.Add(Strings.S("menu.faq"), null, (_, _) => Links.Open(_app.Api, Links.Faq(_app.Api)));
        _gearMenu.Items.Add(Strings.S("menu.terms"), null, (_, _) => Links.Open(_app.Api, Links.Terms(_app.Api)));
        _gearMenu.Items.Add(Strings.S("menu.privacy"), null, (_, _) => Links.Open(_app.Api, Links.Privacy(_app.Api)));
        _gearMenu.Items.Add(Strings.S("menu.report"), null, (_, _) => Links.Open(_app.Api, Links.Report(_app.Api)));
        _gearMenu.Items.Add(Strings.S("menu.about"), null, (_, _) => _app.ShowAbout());
        _gearMenu.Items.Add(new ToolStripSeparator());
        _gearMenu.Items.Add(Strings.S("menu.exit"), null, (_, _) => _app.Exit());
    }

    /// <summary>Lays the lower pair out in two columns, or stacked on a narrow window.</summary>
    private void Reflow()
    {
        // Resize can fire before the lower cards and all five grid columns exist. Until then there
        // is nothing to lay out.
        if (_lower is null || _grid.Columns.Count < 5) return;

        // The breakpoint is in logical units scaled to the current DPI. At 150 % scaling the
        // switch happens below 1140 device pixels.
        var narrow = ClientSize.Width < this.LogicalToDeviceUnits(NarrowWidth);

        // The description column is hidden on a narrow window.
        _grid.Columns[4].Visible = !narrow;
        // The column visibility above runs on every resize. The rebuild below runs only when the
        // mode actually flips: narrow and one column, or wide and two, means nothing changes.
        if (narrow == (_lower.ColumnCount == 1)) return;

        _lower.SuspendLayout();
        // Take both cards before Clear. Clear removes them from the table but does not dispose
        // them, so they can be added back.
        var mine = _lower.Controls[0];
        var journal = _lower.Controls[1];
        _lower.Controls.Clear();
        _lower.ColumnStyles.Clear();

        if (narrow)
        {
            _lower.ColumnCount = 1;
            _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The gap between the cards moves from the right edge to the bottom edge when they
            // stack.
            mine.Margin = new Padding(0, 0, 0, 12);
            _lower.Controls.Add(mine, 0, 0);
            _lower.Controls.Add(journal, 0, 1);
        }
        else
        {
            _lower.ColumnCount = 2;
            _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            _lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            mine.Margin = new Padding(0, 0, 12, 0);
            _lower.Controls.Add(mine, 0, 0);
            _lower.Controls.Add(journal, 1, 0);
        }

        _lower.ResumeLayout();
    }

    /// <summary>
    /// The order of checks decides which state wins. A missing game folder beats everything. Zero
    /// records beats any upload state. Uploading beats an error. An error shows only while rows are
    /// still pending.
    /// </summary>
    private (string Text, Color Color) RowStatus(KindStats s)
    {
        var uploading = _app.Uploading;
        // Pending means more records are counted than uploaded. With Count 12 and Uploaded 10, the
        // row still has 2 to send.
        var pending = s.Count > s.Uploaded;

        if (_app.CurrentDir is null) return (Strings.S("st.nodir"), Theme.Warn);
        if (s.Count == 0)
        {
            // A data type nothing has been recorded for reads as waiting, not as a failure. File changes have
            // no in-game data to wait for.
            if (!_app.HasSavedVariables && s.Kind != DataKind.Hotfix) return (Strings.S("st.waiting"), Theme.Muted);
            return (Strings.S("st.nodata"), Theme.Faint);
        }
        if (uploading && pending) return (Strings.S("st.uploading"), Theme.Gold);
        // A global error is shown only on rows that still have something to send. Rows already
        // fully uploaded stay green.
        if (pending && _app.ErrorText is not null) return (Strings.S("st.error"), Theme.Err);
        if (!pending) return (Strings.S("st.uploaded"), Theme.Ok);
        return (Strings.S("st.ready"), Theme.GoldHi);
    }

    public void ShowStats()
    {
        // Stats may arrive while the window is closing — UI objects must never be touched mid-dispose.
        if (IsDisposed || Disposing || _grid.IsDisposed || _grid.Rows.Count < Enum.GetValues<DataKind>().Length)
            return;

        var stats = _app.Stats;
        var collected = 0;
        // Here i is both the enum position and the grid row index, which is the pairing set up in
        // StyleGrid.
        for (var i = 0; i < Enum.GetValues<DataKind>().Length; i++)
        {
            var kind = Enum.GetValues<DataKind>()[i];
            var kindStats = stats[kind];
            // File changes are listed in the table but are left out of the "collected" total.
            if (kind != DataKind.Hotfix) collected += kindStats.Count;

            var row = _grid.Rows[i];
            row.Cells[1].Value = kindStats.Count.ToString("N0", Strings.Culture);
            row.Cells[2].Value = kindStats.Bytes > 0 ? Strings.Size(kindStats.Bytes) : "–";
            // Store the status before writing the cell. CellFormatting reads _rowStatus when the
            // row repaints, so both must agree.
            _rowStatus[i] = RowStatus(kindStats);
            row.Cells[3].Value = _rowStatus[i].Text;
        }

        _statCollected.Text = collected.ToString("N0", Strings.Culture);
        // The help card appears only when a game folder is known but holds no saved-variables
        // data. If no folder is known, the per-row "no folder" status covers it instead.
        _help!.Visible = _app.CurrentDir is not null && !_app.HasSavedVariables;
        // Redraw so the row status colours follow the new values.
        _grid.Invalidate();
        ShowLastUpload();
    }

    private void ShowLastUpload()
    {
        var s = _app.Settings;
        if (_app.Uploading)
        {
            _statLast.Text = Strings.S("dash.last.uploading");
            _statLast.ForeColor = Theme.Gold;
        }
        else if (_app.ErrorText is not null)
        {
            _statLast.Text = Strings.S("dash.last.error");
            _statLast.ForeColor = Theme.Err;
        }
        else if (s.NextRetryUtc is not null)
        {
            _statLast.Text = Strings.S("dash.last.retry");
            _statLast.ForeColor = Theme.Warn;
        }
        else if (s.LastUploadUtc is { } last)
        {
            _statLast.Text = Strings.When(last);
            _statLast.ForeColor = Theme.Ok;
        }
        else
        {
            _statLast.Text = Strings.S("dash.last.never");
            _statLast.ForeColor = Theme.Muted;
        }
    }

    /// <summary>The account part of the screen: who the points and rank belong to, and what they are.</summary>
    public void ShowContribution()
    {
        var s = _app.Settings;

        // The account line is "as <name>", or empty when signed out.
        _who.Text = s.ContributorName is { } name ? Strings.F("as", name) : "";
        var points = s.Points is { } pts ? pts.ToString("N0", Strings.Culture) : "–";
        // The unit is added only when points are known. Unknown points show just the dash, never
        // "– points".
        _statPoints.Text = points + (s.Points is null ? "" : " " + Strings.S("dash.points.unit"));
        _points.Text = points;
        // Rank is shown with a leading # and grouped digits, for example 1234 becomes #1,234 in a
        // culture that groups with commas.
        _rank.Text = s.Rank is { } rank ? "#" + rank.ToString("N0", Strings.Culture) : "–";
        _confirmedCount.Text = s.ConfirmedTotal is { } confirmed ? confirmed.ToString("N0", Strings.Culture) : "–";
        _accepted.Text = s.AcceptedTotal is { } accepted ? accepted.ToString("N0", Strings.Culture) : "–";

        _pics.Text = Overview.PicturesLine(s);
        var pending = Overview.PendingLine(s);
        _pending.Text = pending ?? "";
        _pending.Visible = pending is not null;

        // The list of the most recently confirmed items.
        _mineDetail.SuspendLayout();
        // Old lines are removed, released and rebuilt on every call. Suspending layout avoids one
        // layout pass per added label.
        var oldLines = _mineDetail.Controls.Cast<Control>().ToList();
        _mineDetail.Controls.Clear();
        foreach (var old in oldLines) old.Dispose();
        if (s.LastConfirmed.Count == 0)
        {
            // Null points count as zero here, so a signed-out or brand-new account gets the
            // welcome title and text. An account with points but no confirmed items gets the "none
            // confirmed" line instead.
            if (s.Points.GetValueOrDefault() == 0)
                _mineDetail.Controls.Add(new Label { Text = Strings.S("mine.newbie"), AutoSize = true, Font = Theme.Ui(10, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.Transparent, Margin = Padding.Empty });
            _mineDetail.Controls.Add(new Label { Text = s.Points.GetValueOrDefault() == 0 ? Strings.S("mine.newbie.text") : Strings.S("confirmed.none"), AutoSize = true, MaximumSize = new Size(460, 0), Font = Theme.Ui(9.75f), ForeColor = Theme.Muted, BackColor = Color.Transparent, Margin = new Padding(0, 2, 0, 0) });
        }
        else
        {
            _mineDetail.Controls.Add(new Label { Text = Strings.S("confirmed"), AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Ui(9.75f), BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 2) });
            foreach (var item in ConfirmedItem.ForDisplay(s.LastConfirmed, ConfirmedItem.Shown))
            {
                // The URL is copied to a local variable so each link's click handler opens its own
                // item's address.
                var url = item.Url;
                Control line;
                if (!string.IsNullOrEmpty(url))
                {
                    // The item's own address only.
                    line = new LinkLabel
                    {
                        Text = "› " + item.Name,
                        AutoSize = true,
                        Font = Theme.Ui(10, FontStyle.Bold),
                        LinkColor = Theme.Gold,
                        BackColor = Color.Transparent,
                        ActiveLinkColor = Theme.GoldHi,
                        VisitedLinkColor = Theme.Gold,
                        LinkBehavior = LinkBehavior.HoverUnderline,
                        Margin = new Padding(0, 1, 0, 1),
                    };
                }
                else
                {
                    line = new Label { Text = "› " + item.Name, AutoSize = true, Font = Theme.Ui(10, FontStyle.Bold), ForeColor = Theme.Text, BackColor = Color.Transparent, Margin = new Padding(0, 1, 0, 1) };
                }
                if (line is LinkLabel link)
                    link.LinkClicked += (_, _) => Links.Open(_app.Api, url);
                _mineDetail.Controls.Add(line);
            }
        }

        _mineDetail.ResumeLayout();
    }

    /// <summary>The notice slot: shown when <see cref="ScoutApp.Notice"/> arrived, hidden when it went.</summary>
    public void ShowNotice()
    {
        // Never touch a disposed handle, same contract as ShowStats.
        if (IsDisposed || Disposing || _notice is null || _notice.IsDisposed) return;

        var note = _app.Notice;
        if (note is null)
        {
            _notice.Visible = false;
            return;
        }

        _noticeTitle.Text = note.Title;
        _noticeBody.Text = note.Body ?? "";
        // An empty or missing body hides its label, so the card does not leave a blank gap below
        // the title.
        _noticeBody.Visible = !string.IsNullOrEmpty(note.Body);
        // A warning notice swaps the gold border for the warning colour. Invalidate repaints the
        // border, which the visibility change alone does not.
        _notice.BorderColor = note.Warning ? Theme.Warn : Theme.Gold;
        _notice.Visible = true;
        _notice.Invalidate();
    }

    public void ShowJournal()
    {
        _journal.SuspendLayout();
        // The old lines and their own fonts are released, not only taken off the card.
        var old = _journal.Controls.Cast<Control>().ToList();
        _journal.Controls.Clear();
        foreach (var line in old) { var font = line.Font; line.Dispose(); font.Dispose(); }
        // At most five recent entries are shown, so the card holds six lines at most, counting the
        // waiting line.
        foreach (var (_, text, color) in _app.Journal.Take(5).ToList())
            _journal.Controls.Add(JournalLine(text, color));
        // The waiting line is shown even on a clean install.
        _journal.Controls.Add(JournalLine(Strings.S("journal.waiting"), Theme.Muted));

        _journal.ResumeLayout();
    }

    private static Label JournalLine(string text, Color color)
    {
        // Real rows and the waiting line use the same mark, font and width.
        return new Label
        {
            Text = "● " + text,
            AutoSize = true,
            MaximumSize = new Size(380, 0),
            Font = new Font("Consolas", 9),
            ForeColor = color,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 3, 0, 3),
        };
    }

    public void ShowStatus()
    {
        var dir = _app.CurrentDir;
        // With no game folder there is no version to look up, and the pill reports the game as
        // missing rather than the add-on.
        var version = dir is null ? null : AddonInstaller.InstalledVersion(dir);

        // The add-on pill says whether the game is found and, when it is, which add-on version is in it.
        _addonPill.Set(version is not null ? Strings.F("pill.addon", version) : dir is null ? Strings.S("game.none") : Strings.S("pill.noaddon"), version is not null ? Theme.Ok : Theme.Err);
        // The footer says only add-on present or absent. The missing-game case is left to the pill
        // and the next-run line.
        _footAddon.Text = "● " + (version is not null ? Strings.F("pill.addon", version) : Strings.S("pill.noaddon"));
        _footAddon.ForeColor = version is not null ? Theme.Ok : Theme.Warn;

        // Armed needs every condition at once: running, folder found, add-on installed,
        // saved-variables data present, no error, no pending retry, and auto-upload on. Any single
        // one failing shows the app's status colour instead of green.
        var armed = _app.State == TrayState.Normal && dir is not null && version is not null && _app.HasSavedVariables && _app.ErrorText is null && _app.Settings.NextRetryUtc is null && _app.AutoUploadActive;
        // A flash overrides the status text. The generic "all set" line is used only while
        // everything is armed and nothing has been uploaded yet; after that the app's own status
        // text shows.
        _footUpload.Text = "● " + (_flash ?? (armed && _app.Settings.LastUploadUtc is null ? Strings.S("footer.ok") : _app.StatusText));
        _footUpload.ForeColor = _flash is not null || armed ? Theme.Ok : _app.StatusColor;

        // The next-run line: a retry time when one is scheduled, otherwise what the next upload depends on.
        _footNext.Text = _app.Settings.NextRetryUtc is { } retry
            ? Strings.F("retry", Strings.When(retry))
            : dir is not null ? Strings.S(_app.AutoUploadActive ? "footer.next" : "footer.next.manual") : Strings.S("footer.next.nodir");
        // The next-run line is muted only in the normal case. A pending retry, no folder or manual
        // mode shows a warning colour.
        _footNext.ForeColor = _app.Settings.NextRetryUtc is null && dir is not null && _app.AutoUploadActive ? Theme.Muted : Theme.Warn;

        var uploading = _app.Uploading;
        _upload.Enabled = !uploading;
        // With no folder the upload button becomes a folder picker label. While uploading it is
        // disabled, so a second click cannot start a second upload.
        _upload.Text = uploading ? Strings.S("uploading") : dir is null ? "📁  " + Strings.S("pick.dir") : "↑  " + Strings.S("upload");
        _upload.Invalidate();
        ShowLastUpload();
    }

    /// <summary>
    /// A new flash replaces the old one and restarts the countdown. Two flashes 4 seconds apart
    /// show the second for its full period, not for the 2 seconds left.
    /// </summary>
    public void Flash(string text, int ms = 6000)
    {
        _flash = text;
        _flashTimer.Stop();
        _flashTimer.Interval = ms;
        _flashTimer.Start();
        ShowStatus();
    }

    private static RoundedPanel Card() => new()
    {
        FillColor = Theme.Surface,
        BorderColor = Theme.Line,
        Radius = 10,
        Dock = DockStyle.Fill,
        AutoSize = true,
        Padding = new Padding(16, 14, 16, 14),
        Margin = Padding.Empty,
    };

    private static FlowLayoutPanel Stack() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        AutoSize = true,
        WrapContents = false,
        BackColor = Color.Transparent,
        Margin = Padding.Empty
    };

    private static Label StatValue(Color c) => new() { Text = "–", AutoSize = true, Font = Theme.Display(19), ForeColor = c, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 0) };
    private static Label BigNumber(Color c) => new() { Text = "–", AutoSize = true, Font = Theme.Display(19), ForeColor = c, BackColor = Color.Transparent };
    private static Label FootLabel() => new() { AutoSize = true, Font = Theme.Ui(9), ForeColor = Theme.Muted, BackColor = Color.Transparent, Margin = new Padding(0, 0, 18, 0) };

    // --- Tray behaviour ---------------------------------------------------------------------------------

    public void ShowFromTray()
    {
        // The state is forced back to Normal both before and after Show, so the window ends
        // restored and not as a minimised but visible form.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        // Figures are refreshed on reopening, because the window may have been hidden while
        // uploads ran.
        _app.RefreshStats();
        ShowContribution();
        ShowStatus();
    }

    private void HideToTray()
    {
        // Every close route ends here; a modal dialog keeps the window where it is.
        if (_hiding || !Visible || _app.ModalOpen) return;
        _hiding = true;
        // The flag is reset even if hiding throws; otherwise every later hide would be skipped.
        try { Hide(); ShowInTaskbar = false; }
        finally { _hiding = false; }
        // Tell the user that the program continues in the tray.
        _app.OnHiddenToTray();
    }

    private static CloseCause Cause(CloseReason r) => r switch
    {
        CloseReason.WindowsShutDown => CloseCause.WindowsShutDown,
        CloseReason.TaskManagerClosing => CloseCause.TaskManagerClosing,
        CloseReason.ApplicationExitCall => CloseCause.ApplicationExit,
        CloseReason.UserClosing => CloseCause.UserClosing,
        _ => CloseCause.Other,
    };

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Whether to ask, exit or go to the tray depends on why the window is closing, whether the
        // app is already exiting, and the saved preference.
        var decision = CloseBehavior.Decide(Cause(e.CloseReason), _app.IsExiting, _app.Settings);

        if (decision == CloseDecision.Ask)
        {
            using var dlg = new CloseDialog();
            _app.Modal(() => dlg.ShowDialog(this));
            decision = dlg.Choice;

            // The choice is stored and saved before the dispose check, so "don't ask again"
            // survives even if the window is gone afterwards.
            CloseBehavior.Remember(_app.Settings, decision, dlg.DontAskAgain);
            _app.Settings.Save();

            // The window can be disposed while the dialog is open, for example by an exit from
            // elsewhere. After that, nothing on it may be touched.
            if (IsDisposed) return;
        }

        switch (decision)
        {
            case CloseDecision.Exit:
                if (!_app.IsExiting)
                    _app.OnUi(_app.Exit); // Close this window, then let the app end together with it
                break;

            case CloseDecision.Tray:
                // Cancel the close first, then hide. The form and its state stay alive for the
                // next ShowFromTray.
                e.Cancel = true;
                HideToTray();
                break;

            default:
                e.Cancel = true; // Cancel: stay exactly as we are
                break;
        }
    }

    public static void SaveImage(Control c, string path)
    {
        // PrintWindow first; when it fails, fall back to DrawToBitmap.
        // Mono's DrawToBitmap paints the control alone, none of its children: there the client
        // area, just painted on the screen, is copied from it.
        bool mono = Type.GetType("Mono.Runtime") is not null;
        using var bmp = mono ? new Bitmap(c.ClientSize.Width, c.ClientSize.Height) : new Bitmap(c.Width, c.Height);
        bool ok;
        using (var g = Graphics.FromImage(bmp))
        {
            var hdc = g.GetHdc();
            // Flag 2 is PW_RENDERFULLCONTENT, which also captures content drawn by composition.
            // The device context must be released before the Graphics is disposed or drawn on
            // again.
            // Mono has no PrintWindow and throws instead of returning false.
            try { ok = PrintWindow(c.Handle, hdc, 2); } catch (EntryPointNotFoundException) { ok = false; }
            g.ReleaseHdc(hdc);
        }
        // Only when PrintWindow reports failure is the same bitmap drawn another way: copied from
        // the screen on Mono, by DrawToBitmap elsewhere.
        if (!ok && mono)
        {
            // Only what is on the screen can be copied: the 150% window outgrows a small screen.
            var r = Rectangle.Intersect(new Rectangle(c.PointToScreen(Point.Empty), bmp.Size), Screen.FromControl(c).Bounds);
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        }
        else if (!ok) c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
        // The PNG is encoded in memory first, so the file is written in a single call after the
        // folder exists.
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        SafeFs.CreateDirectory(Path.GetDirectoryName(path));
        SafeFs.WriteAllBytes(path, ms.ToArray());
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so a pending tick cannot call ShowStatus on a
            // disposed form. The gear menu is closed in case it is still open.
            _flashTimer.Stop();
            _flashTimer.Dispose();

            _gearMenu.Close();
            _gearMenu.Dispose();
        }
        base.Dispose(disposing);
    }
}
