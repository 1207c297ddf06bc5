namespace CyraLor;

internal sealed class LinkScreen : CardScreen
{
    /// <summary>
    /// Placeholder until ShowCode supplies a real code.
    /// </summary>
    private readonly Label code = Text("····-····", Theme.Head(21), Theme.Ink, bottom: 4);
    private readonly Label status = Text(L.T("Получаем код…", "Getting a code…"), Theme.Body(10.5f), Theme.Muted, bottom: 0);
    public readonly NorrorioButton OpenBrowser = Theme.Button(L.T("Открыть в браузере", "Open in browser"), primary: true);
    public readonly NorrorioButton OpenHere = Theme.Button(L.T("Войти здесь", "Sign in here"));
    public readonly NorrorioButton NewCode = Theme.Button(L.T("Новый код", "New code"));
    /// <summary>
    /// The one-second tick drives the countdown; while it runs, the code on screen is live.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };
    private DateTime deadline;
    private string waiting = "";
    /// <summary>
    /// Left at DateTime.MinValue, the "copied" notice cannot show before the first copy.
    /// </summary>
    private DateTime copied;

    private readonly Label projectEntryHelp = Text(L.T("Если аккаунта ещё нет, войдите в проект и подтвердите учётку. Затем привяжите компьютер в том же браузере.",
        "If you do not have an account yet, open the project and verify your account. Then link this computer in the same browser."), Theme.Body(10.5f), Theme.Muted, bottom: 8);
    public readonly NorrorioButton OpenProject = Theme.Button(L.T("Войти в проект", "Open project"), primary: true);

    public LinkScreen()
    {
        Card.Controls.Add(Theme.Eyebrow(L.T("Подключение к NORRORIO", "Connect to NORRORIO")));
        Card.Controls.Add(Text(L.T("Привяжите этот компьютер", "Link this computer"), Theme.Head(16), Theme.Ink, bottom: 8));
        Card.Controls.Add(Text(L.T("Войдите в кабинет и подтвердите код.", "Sign in to the dashboard and confirm the code."), Theme.Body(10.5f), Theme.Muted, bottom: 12));

        // Centering inside a fixed box got stuck once; a DockStyle.Fill label cannot drift.
        // The box never resizes around the code, so the card keeps its width.
        var box = new Panel { Width = Theme.S(520), Height = Theme.S(60), BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, Theme.S(12)) };
        box.Paint += (_, e) =>
        {
            // #E8E8E8 on white is an invisible dash; the Line tone keeps it the same in dark.
            using var pen = new Pen(Theme.Line) { DashPattern = new[] { 4f, 3f } };
            e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
        };
        // Text() gave the label AutoSize and a MaximumSize. Both are cleared so Dock.Fill alone
        // sizes it to the box.
        code.AutoSize = false;
        code.MaximumSize = Size.Empty;
        code.Dock = DockStyle.Fill;
        code.TextAlign = ContentAlignment.MiddleCenter;
        code.Margin = Padding.Empty;
        // Nothing else says the code can be copied.
        new ToolTip().SetToolTip(code, L.T("Скопировать код", "Copy the code"));
        box.Controls.Add(code);
        code.Cursor = Cursors.Hand;
        code.Click += (_, _) =>
        {
            // Copying is allowed only while the timer runs, not for the placeholder or an expired
            // code.
            if (!tick.Enabled) return;
            try { Clipboard.SetText(code.Text); copied = DateTime.UtcNow; Render(); }
            catch { /* someone else owns the clipboard right now; the code is still on screen */ }
        };
        Card.Controls.Add(projectEntryHelp);
        OpenProject.Margin = new Padding(0, 0, 0, Theme.S(12));
        Card.Controls.Add(OpenProject);
        // Hidden until a caller asks for the project entry.
        ShowProjectEntry(false);
        Card.Controls.Add(box);
        // Three buttons in a grid, so they end up on one baseline whatever the labels are.
        // In a wide card they stand in one row; in a narrow one they stack into three
        // full-width rows instead of clipping their own labels.
        var row = new TableLayoutPanel
        {
            Width = Theme.S(520),
            Height = Theme.S(44),
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, Theme.S(12)),
            BackColor = Color.Transparent
        };
        // The shares add up to 100%, and the primary button gets the widest column.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        int at = 0;
        foreach (var button in new Control[] { OpenBrowser, OpenHere, NewCode })
        {
            button.Dock = DockStyle.Fill;
            // Only the first two buttons get a right gap, so the last one sits flush with the
            // edge.
            button.Margin = new Padding(0, 0, at < 2 ? Theme.S(8) : 0, 0);
            row.Controls.Add(button, at++, 0);
        }
        // Below 470px the labels no longer fit side by side, so the buttons take
        // three full-width rows.
        var buttons = new Control[] { OpenBrowser, OpenHere, NewCode };
        // Null makes the first SizeChanged build a layout. After that the grid is rebuilt only
        // when the width crosses the threshold.
        bool? stacked = null;
        row.SizeChanged += (_, _) =>
        {
            bool narrow = row.Width < Theme.S(row, 470);
            if (stacked == narrow) return;
            stacked = narrow;
            row.SuspendLayout();
            row.ColumnStyles.Clear();
            row.RowStyles.Clear();
            // Controls are removed and re-added because their cells change; clearing does not
            // dispose the buttons.
            row.Controls.Clear();
            row.ColumnCount = narrow ? 1 : 3;
            row.RowCount = narrow ? 3 : 1;
            if (narrow)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int i = 0; i < 3; i++) row.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.S(row, 52)));
            }
            else
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
                row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            }
            for (int i = 0; i < 3; i++)
            {
                buttons[i].Margin = narrow ? new Padding(0, 0, 0, i < 2 ? Theme.S(row, 8) : 0) : new Padding(0, 0, i < 2 ? Theme.S(row, 8) : 0, 0);
                row.Controls.Add(buttons[i], narrow ? 0 : i, narrow ? i : 0);
            }
            row.Height = narrow ? Theme.S(row, 148) : Theme.S(row, 44);
            row.ResumeLayout();
        };
        Card.Controls.Add(row);
        Card.Controls.Add(status);

        tick.Tick += (_, _) => Render();
    }

    public void ShowProjectEntry(bool show) { projectEntryHelp.Visible = show; OpenProject.Visible = show; }

    public void ShowCode(string userCode, int expiresIn)
    {
        code.Text = userCode;
        code.ForeColor = Theme.Ink;
        // expiresIn is in seconds; 600 makes the countdown start at 10:00.
        deadline = DateTime.UtcNow.AddSeconds(expiresIn);
        // No leading icon: the "in work" status is a plain dotted line.
        waiting = L.T("Ждём подтверждения", "Waiting for confirmation");
        tick.Start();
        Render();
    }

    public void ShowError(string text)
    {
        // Stopping the tick also turns off click-to-copy.
        tick.Stop();
        code.ForeColor = Theme.Dim;
        status.ForeColor = Theme.Warning;
        status.Text = text;
    }

    private void Render()
    {
        var left = deadline - DateTime.UtcNow;
        // Expiry becomes an error and stops the tick, so this runs once.
        if (left <= TimeSpan.Zero) { ShowError(L.T("Код устарел — нажмите «Новый код».", "The code expired — press “New code”.")); return; }
        status.ForeColor = Theme.Muted;
        // For 2.5 seconds after a copy, the notice replaces the countdown.
        if ((DateTime.UtcNow - copied).TotalSeconds < 2.5)
        {
            status.ForeColor = Theme.Ok;
            status.Text = L.T("Код скопирован", "Code copied");
            return;
        }
        // The dots cycle 1-2-3 with the clock; at second 7 there are two. PadRight keeps the
        // countdown from shifting.
        string dots = new string('.', 1 + DateTime.UtcNow.Second % 3);
        // 545 seconds left renders as 9:05.
        status.Text = waiting + dots.PadRight(3) + " · " + left.ToString(@"m\:ss");
    }
}
