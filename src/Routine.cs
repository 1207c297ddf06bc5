/*
 * Records one user "routine" on request and delivers it to the dashboard. RunAsync refuses to
 * start during an update or a second run. It then asks for consent and a task name, hides the main
 * window, and lets a floating RecordBar drive a Recorder until Stop, Cancel or the time limit. The
 * bar's outcome comes back through a TaskCompletionSource, and a kept recording is shown for
 * review and then sent. SendAsync writes any episode the dashboard does not accept into a local
 * queue folder, and FlushQueueAsync later resends those files in order.
 */
using System.Text.Json.Nodes;

namespace CyraLor;

/// <summary>Запись рутины: согласие, запись, просмотр шагов, отправка в кабинет.</summary>
internal static class Routine
{
    /// <summary>
    /// Read-only view of the static flag, which RunAsync alone sets and clears.
    /// </summary>
    internal static bool IsBusy => busy;
    private static bool busy;

    /// <summary>Согласие, полоска записи, просмотр шагов, отправка в кабинет.</summary>
    public static async Task RunAsync(Form main, CabinetClient api, string? token,
        long? projectId, NotifyIcon tray)
    {
        // This check comes before the busy flag is touched, so refusing here leaves the flag
        // false.
        if (Updater.Busy)
        {
            NorrorioDialog.Notice(main, L.T("Идёт обновление", "Update in progress"),
                L.T("Запись рутины", "Routine recording"),
                L.T("Запись — после перезапуска.", "Record after the restart."));
            return;
        }
        if (busy) return;               // одна запись за раз
        // Cleared in the finally, so every early return below, including a cancelled consent
        // dialog, releases it.
        busy = true;
        try
        {
        // Null means the dialog was cancelled; otherwise a non-empty task name.
        var task = AskConsent();
        if (task is null) return;

        // The main window comes back after recording only if it was visible before.
        var wasVisible = main.Visible;
        main.Hide();
        using var rec = new Recorder(task);
        // Links the bar's callbacks to this await: Stop and the time limit complete it with true,
        // Cancel with false. TrySetResult keeps only the first outcome, so a limit tick after Stop
        // is ignored.
        var done = new TaskCompletionSource<bool>();
        using (var bar = new RecordBar(rec, keep => done.TrySetResult(keep)))
        {
            bar.Show();
            rec.Start();
            tray.Text = L.T("CyraLor · идёт запись", "CyraLor · recording");
            var keep = await done.Task;
            // The recorder stops before the bar closes, so nothing is recorded after this point.
            // The bar's buttons and limit set closedByButton first, which lets this Close pass its
            // FormClosing guard.
            rec.Stop();
            bar.Close();
            tray.Text = "CyraLor";
            if (wasVisible) main.Show();

            if (!keep) return;              // отмена — запись удалена
            if (!Review(rec)) return;      // передумали после просмотра

            // A result other than Sent has already been written to the queue by SendAsync.
            var sent = await SendAsync(api, token, projectId, rec.ToJson());
            // The balloon text depends on the result: Sent shows a step count, NoConsent asks for
            // the dashboard setting, and any other result promises a later resend.
            tray.ShowBalloonTip(5000, L.T("Запись рутины", "Routine recording"),
                sent switch
                {
                    CabinetClient.Ingest.Sent => L.T("Отправлена в кабинет: ", "Sent to the dashboard: ")
                                                 + (rec.Steps.Count - 2) + L.T(" шагов.", " steps."),
                    CabinetClient.Ingest.NoConsent => L.T(
                        "Включите в кабинете «Запись рутин на ПК» (шаг «Что собираем»). Запись сохранена на этом ПК.",
                        "Turn on “Routine recording” in the dashboard (“What we collect”). The recording is kept on this PC."),
                    _ => L.T("Кабинет не принял запись — отправим позже.",
                        "The dashboard did not accept it — we will send it later.")
                },
                ToolTipIcon.Info);
        }
        }
        finally { busy = false; }
    }

    /// <summary>Что запишется и как задача назовётся; null — отмена.</summary>
    public static string? AskConsent()
    {
        using var d = new NorrorioDialog(L.T("Записать рутину", "Record a routine"),
            L.T("Повторы · по согласию", "Repeats · with consent"),
            L.T("Нажмите «Начать», сделайте задачу как обычно и нажмите «Стоп».",
                "Press “Start”, do the task as usual and press “Stop”."),
            width: 520);
        d.Line(L.T("Записываются: окна, нажатые кнопки, изменённые поля, копирование.",
                   "Recorded: windows, pressed buttons, changed fields, copying."), color: Theme.Muted);
        d.Line(L.T("Не записываются: клавиши, снимки экрана, пароли, текст. От номеров, сумм, ИНН и дат — только отпечатки.",
                   "Not recorded: keystrokes, screenshots, passwords, text. Numbers, amounts, tax ids and dates — fingerprints only."), color: Theme.Muted);
        d.Line(L.T("До 30 минут. Перед отправкой покажем все шаги.",
                   "Up to 30 minutes. You will see every step before sending."), color: Theme.Muted);
        var box = d.Input(L.T("Что за задача, например: «счёт из письма в 1С»",
                              "What task, e.g. “invoice from email into 1C”"));
        d.Add(L.T("Начать запись", "Start recording"), DialogResult.OK, primary: true);
        d.Add(L.T("Отмена", "Cancel"), DialogResult.Cancel);
        // Cancel, Escape or closing the dialog all count as declining.
        if (d.ShowDialog() != DialogResult.OK) return null;
        // A blank name becomes "untitled"; otherwise it is trimmed, so "  invoice " becomes
        // "invoice".
        return string.IsNullOrWhiteSpace(box.Text) ? L.T("без названия", "untitled") : box.Text.Trim();
    }

    /// <summary>Просмотр того, что записалось; true — отправить, false — удалить.</summary>
    public static bool Review(Recorder rec)
    {
        using var d = new NorrorioDialog(L.T("Что записалось", "What was recorded"),
            L.T("Повторы · проверьте перед отправкой", "Repeats · check before sending"),
            L.T("Шагов: ", "Steps: ") + (rec.Steps.Count - 2) + L.T(". Отправить или удалить?", ". Send or delete?"),
            width: 640);
        var view = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = true, BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical, Width = Theme.S(580), Height = Theme.S(260),
            BackColor = Theme.Bg3, ForeColor = Theme.Ink, Font = Theme.Body(9.5f),
            TabStop = true, Margin = new Padding(0, Theme.S(4), 0, Theme.S(6))
        };
        // One line per step: the number right-aligned to width three, the local time as HH:mm:ss,
        // then the step description.
        view.Text = string.Join(Environment.NewLine, rec.Steps.Select(s =>
            $"{s.N,3}  {s.Ts.ToLocalTime():HH:mm:ss}  {Recorder.Describe(s)}"));
        d.Embed(view);
        d.Add(L.T("Отправить в кабинет", "Send to the dashboard"), DialogResult.OK, primary: true);
        d.Add(L.T("Удалить запись", "Delete recording"), DialogResult.Cancel);
        // Only the send button returns true; closing the dialog counts as delete.
        return d.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// Queue files are named after the episode's "episode" value, so queuing the same episode again
    /// overwrites its file rather than adding one.
    /// </summary>
    public static readonly string QueueDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "Automatic", "episodes");

    /// <summary>Отправить; если не принято — в очередь и попробовать при следующем входе.</summary>
    public static async Task<CabinetClient.Ingest> SendAsync(CabinetClient api, string? token,
        long? projectId, JsonObject episode)
    {
        // Without a token no request is made, and the episode falls through to the queue.
        var result = token is null ? CabinetClient.Ingest.Failed
                   : await api.PostEpisodeAsync(token, projectId, episode);
        if (result != CabinetClient.Ingest.Sent)
        {
            Directory.CreateDirectory(QueueDir);
            // Stores the project id beside the body so a flush can resend to the same project.
            // Cloning leaves the caller's episode node detached from this wrapper.
            var item = new JsonObject { ["project_id"] = projectId, ["body"] = episode.DeepClone() };
            File.WriteAllText(Path.Combine(QueueDir, episode["episode"] + ".json"),
                item.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        return result;
    }

    /// <summary>Дослать то, что не ушло раньше.</summary>
    public static async Task FlushQueueAsync(CabinetClient api, string? token)
    {
        // No folder means nothing has been queued yet.
        if (!Directory.Exists(QueueDir)) return;
        foreach (var file in Directory.GetFiles(QueueDir, "*.json"))
        {
            try
            {
                var item = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                // A missing or null project_id is resent with a null project.
                var project = item["project_id"]?.GetValue<long?>();
                var result = await api.PostEpisodeAsync(token!, project, item["body"]!.AsObject());
                // One rejected upload ends the pass. The file stays, along with every file not yet
                // tried, for the next flush. A file that can't be read or parsed stays too, and the
                // pass goes on with the next one.
                if (result != CabinetClient.Ingest.Sent) break;   // не принято: подождать
                // A file is deleted only after the dashboard reports Sent.
                File.Delete(file);
            }
            catch { continue; }
        }
    }
}

/// <summary>Полоска записи: без рамки, поверх окон, не отбирает ввод.</summary>
internal sealed class RecordBar : Form
{
    private readonly Recorder rec;
    /// <summary>
    /// Separates closes started by the bar's own buttons or limit from a user closing the window
    /// another way.
    /// </summary>
    private bool closedByButton;
    private readonly Label state = new() { AutoSize = true, ForeColor = Theme.Ink,
        Font = Theme.Body(10f), Margin = new Padding(Theme.S(6), Theme.S(9), Theme.S(12), 0) };
    /// <summary>
    /// Ticks once a second to update the clock and check the duration limit.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };

    public RecordBar(Recorder rec, Action<bool> finish)
    {
        this.rec = rec;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Theme.Bg2;
        AutoScaleMode = AutoScaleMode.Dpi;

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
            Padding = new Padding(Theme.S(10), Theme.S(4), Theme.S(6), Theme.S(4)),
            BackColor = Color.Transparent };
        row.Controls.Add(new Label { Text = "●", AutoSize = true, ForeColor = Theme.Danger,
            Font = Theme.Body(13f), Margin = new Padding(0, Theme.S(4), 0, 0) });
        row.Controls.Add(state);
        var stop = Theme.Button(L.T("Стоп", "Stop"), primary: true);
        var cancel = Theme.Button(L.T("Отменить", "Cancel"), primary: false);
        // Both buttons set the flag before calling finish, so the Close that RunAsync issues
        // afterwards is not cancelled.
        stop.Click += (_, _) => { closedByButton = true; finish(true); };
        cancel.Click += (_, _) => { closedByButton = true; finish(false); };
        row.Controls.Add(stop);
        row.Controls.Add(cancel);
        Controls.Add(row);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Redraws whenever the recorder reports a change. Dispose removes this handler so the
        // recorder does not keep calling a disposed bar.
        rec.Changed += Refresh;
        tick.Tick += (_, _) =>
        {
            Refresh();
            // Past the limit the recording counts as stopped and kept. The timer keeps firing
            // until disposal, but the repeated finish calls are ignored by TrySetResult.
            if (DateTime.UtcNow - rec.Started > Recorder.MaxDuration)   // предел длительности — стоп
            {
                closedByButton = true;
                finish(true);
            }
        };
        tick.Start();
        Refresh();

        // Сверху по центру основного экрана.
        Shown += (_, _) =>
        {
            // Falls back to a fixed rectangle when no primary screen is reported.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1600, 1000);
            // Placed on Shown, after auto-sizing has set Width. For example, a 1920-wide area and
            // a 400-wide bar give a left edge of 760.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + Theme.S(8));
        };
        // Полоска — часть записи: пользователь не закрывает её крестиком.
        FormClosing += (_, e) => { if (!closedByButton && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
    }

    private void Refresh()
    {
        // Minutes come from the total, so 75 minutes shows as 75:00 and 125 seconds as 02:05. The
        // step figure is Steps.Count minus one, never below zero.
        var span = DateTime.UtcNow - rec.Started;
        state.Text = L.T("Идёт запись · ", "Recording · ") + rec.Task
            + $" · {(int)span.TotalMinutes:00}:{span.Seconds:00} · "
            + Math.Max(0, rec.Steps.Count - 1) + L.T(" шаг.", " steps");
    }

    protected override bool ShowWithoutActivation => true;        // окно записывается, не отбирая ввод
    protected override CreateParams CreateParams
    {
        // The flags are OR-ed into the base extended style, so the styles it already sets are
        // kept.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x80 | 0x08 /* WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST */; return cp; }
    }

    // Остановить таймер и отписаться от записи.
    protected override void Dispose(bool disposing)
    {
        // Only the disposing path stops the timer and detaches from the recorder; base disposal
        // always runs.
        if (disposing) { tick.Dispose(); rec.Changed -= Refresh; }
        base.Dispose(disposing);
    }
}
