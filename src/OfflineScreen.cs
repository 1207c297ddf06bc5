/*
 * Shows the no-connection card: the reason, the last contact time, a retry button and a countdown.
 * Arm fills the text, sets a UTC deadline and starts a one-second timer. Each tick rewrites the
 * countdown and, once the deadline passes, stops the timer and raises RetryDue. Disarm stops it
 * without raising anything.
 */
namespace CyraLor;

internal sealed class OfflineScreen : CardScreen
{
    private readonly Label detail = Text("", Theme.Body(10.5f), Theme.Muted, bottom: 12);
    private readonly Label count = Text("", Theme.Body(10.5f), Theme.Dim, bottom: 0);
    public readonly NorrorioButton Retry = Theme.Button(L.T("Повторить сейчас", "Retry now"), primary: true);
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };
    private DateTime next;

    public event Action? RetryDue;

    public OfflineScreen()
    {
        Card.Controls.Add(Theme.Eyebrow(L.T("Нет связи", "No connection")));
        Card.Controls.Add(Text(L.T("Кабинет NORRORIO не отвечает", "The NORRORIO dashboard is not responding"), Theme.Head(16), Theme.Ink, bottom: 8));
        Card.Controls.Add(detail);
        Retry.Margin = new Padding(0, 0, 0, Theme.S(12));
        Card.Controls.Add(Retry);
        Card.Controls.Add(count);

        tick.Tick += (_, _) =>
        {
            var left = next - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                // Stopping before the event fires means RetryDue is raised once per Arm, and a
                // handler that calls Arm again restarts the timer.
                tick.Stop();
                RetryDue?.Invoke();
                return;
            }
            // Rounded up, so 0.2 s left reads "1 s". From 90 s up it shows minutes rounded to the
            // nearest: 150 s gives (150+30)/60 = 3 min.
            int s = (int)Math.Ceiling(left.TotalSeconds);
            count.Text = L.T("Повторю сам через ", "Retrying in ")
                       + (s >= 90 ? ((s + 30) / 60) + L.T(" мин", " min") : s + L.T(" с", " s"));
        };
    }

    public void Arm(string why, int seconds, DateTime? lastOk = null)
    {
        // An empty reason adds nothing; otherwise a trailing space separates it from the advice
        // sentence.
        detail.Text = why.Length == 0 ? string.Empty : why + " ";
        detail.Text += L.T("Проверьте интернет или VPN.", "Check the internet or VPN.")
                    + (lastOk is { } t ? L.T(" Последняя связь: ", " Last contact: ") + When(t.ToLocalTime()) + "." : "");
        // The count label is only rewritten on the first tick, about a second later.
        next = DateTime.UtcNow.AddSeconds(seconds);
        tick.Start();
    }

    public void Disarm() => tick.Stop();

    // The last contact as "today at", "yesterday at" or a full date.
    private static string When(DateTime t) =>
        t.Date == DateTime.Today ? L.T("сегодня в ", "today at ") + t.ToString("HH:mm") :
        t.Date == DateTime.Today.AddDays(-1) ? L.T("вчера в ", "yesterday at ") + t.ToString("HH:mm") :
        t.ToString("dd.MM.yyyy HH:mm");
}
