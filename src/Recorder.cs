using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace CyraLor;

/// <summary>Запись рутины: окна, нажатые кнопки, изменённые поля, копирование. Рабочий стол
/// видим через UI Automation, буфер обмена — через Windows Forms. Ни клавиш, ни снимков, ни
/// паролей, ни текста: от номеров, сумм, ИНН и дат — только короткие отпечатки.</summary>
internal sealed class Recorder(string task) : IDisposable
{
    public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(30);   // как в тексте согласия
    public string Task { get; } = task;
    public DateTime Started { get; private set; }
    public List<Step> Steps { get; } = [];
    /// <summary>On the UI thread, after each new step.</summary>
    public event Action? Changed;

    private readonly string episode = Guid.NewGuid().ToString("N");
    // Per-recording key: equal values give equal fingerprints within one recording only.
    private readonly byte[] key = NewKey();
    private readonly HashSet<string> copied = [];
    private SynchronizationContext? ui;
    private System.Windows.Forms.Timer? clip;
    private string? lastClip, lastApp, lastWindow;
    private DateTime? stopped;
    private bool running;

    // Order matters: a date is not read as numbers, an amount not as two numbers.
    private static readonly Regex Date = new(@"\b(?:\d{1,2}[./-]\d{1,2}[./-](?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2})\b");
    private static readonly (string Kind, Regex Re)[] Kinds =
    [
        ("date", Date),
        ("amount", new(@"\b\d{1,3}(?:[ \u00a0]\d{3})+[.,]\d{2}\b|\b\d+[.,]\d{2}\b")),
        ("inn", new(@"\b(?:\d{12}|\d{10})\b")),
        ("num", new(@"\d+")),
    ];
    private static readonly Regex Number = new(@"\d+(?:[ \u00a0]\d{3})*(?:[.,]\d+)*");

    public void Start()
    {
        Started = DateTime.UtcNow;
        running = true;
        ui = SynchronizationContext.Current;
        Add(new Step { Verb = "rec.start", App = "norrorio", Element = Task });
        Automation.AddAutomationFocusChangedEventHandler((sender, _) =>
            Seen(sender, (e, pid, app, window) => () => Focus(pid, app, window)));
        Automation.AddAutomationEventHandler(InvokePattern.InvokedEvent, AutomationElement.RootElement, TreeScope.Subtree,
            (sender, _) => Seen(sender, (e, pid, app, window) =>
            {
                var (name, type) = (e.Current.Name, e.Current.ControlType.ProgrammaticName);
                return () => Click(pid, app, window, name, type.Substring(type.LastIndexOf('.') + 1).ToLowerInvariant());
            }));
        Automation.AddAutomationPropertyChangedEventHandler(AutomationElement.RootElement, TreeScope.Subtree,
            (sender, a) => Seen(sender, (e, pid, app, window) =>
            {
                var (name, password, value) = (e.Current.Name, e.Current.IsPassword, a.NewValue as string);
                return () => Change(pid, app, window, name, password, value);
            }), ValuePattern.ValueProperty);
        // Буфер обмена опрашиваем на UI-потоке; то, что было в нём до старта, — не копирование.
        try { lastClip = Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { }
        clip = new System.Windows.Forms.Timer { Interval = 500 };
        clip.Tick += (_, _) =>
        {
            try
            {
                var text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                if (text is null || text == lastClip) return;
                lastClip = text;
                Copy(text);
            }
            catch { }   // буфер занят другой программой — в следующий раз
        };
        clip.Start();
    }

    public void Stop()
    {
        if (!running) return;
        Automation.RemoveAllEventHandlers();
        clip?.Dispose();
        stopped = DateTime.UtcNow;
        Add(new Step { Verb = "rec.stop", App = "norrorio" });
        running = false;
    }

    public void Dispose() => Stop();

    /// <summary>UI Automation calls on its own thread: read the element there, add the step on the
    /// UI thread. An element may vanish meanwhile.</summary>
    private void Seen(object sender, Func<AutomationElement, int, string, string, Action> read)
    {
        try
        {
            var e = (AutomationElement)sender;
            var pid = e.Current.ProcessId;
            if (pid == Environment.ProcessId) return;     // свои окна не пишем
            string app;
            try { using var p = Process.GetProcessById(pid); app = p.ProcessName.ToLowerInvariant(); }
            catch { app = ""; }
            var window = "";
            for (var w = e; w is not null; w = TreeWalker.ControlViewWalker.GetParent(w))
                if (w.Current.ControlType == ControlType.Window) { window = w.Current.Name; break; }
            var step = read(e, pid, app, window);
            if (ui is null) step(); else ui.Post(_ => step(), null);
        }
        catch { }
    }

    internal void Focus(int pid, string app, string window)
    {
        if (Skip(pid) || (app, Norm(window)) == (lastApp, lastWindow)) return;
        (lastApp, lastWindow) = (app, Norm(window));
        Add(new Step { Verb = "win.focus", App = app, Window = lastWindow });
    }

    internal void Click(int pid, string app, string window, string name, string role)
    {
        if (Skip(pid)) return;
        Add(new Step { Verb = "ui.click", App = app, Window = Norm(window), Element = Norm(name), Role = role });
    }

    internal void Change(int pid, string app, string window, string name, bool password, string? value)
    {
        if (Skip(pid) || password) return;
        var step = new Step { Verb = "field.change", App = app, Window = Norm(window), Element = Norm(name) };
        Prints(value, step.Values);
        if (step.Values.Values.Any(l => l.Any(copied.Contains))) step.Fields.Add("paste");
        // Набор по буквам меняет поле много раз: один шаг на поле, с последним значением.
        if (Steps[^1] is { Verb: "field.change" } last
            && (last.App, last.Window, last.Element) == (step.App, step.Window, step.Element))
            Steps.RemoveAt(Steps.Count - 1);
        Add(step);
    }

    internal void Copy(string text)
    {
        if (!running) return;
        var step = new Step { Verb = "clip.copy", App = lastApp };
        Prints(text, step.Values);
        foreach (var l in step.Values.Values) copied.UnionWith(l);
        Add(step);
    }

    private bool Skip(int pid) => !running || pid == Environment.ProcessId;

    private void Add(Step step)
    {
        step.N = Steps.Count;
        step.Ts = DateTime.UtcNow;
        Steps.Add(step);
        Changed?.Invoke();
    }

    /// <summary>Lower case; dates become &lt;дата&gt;, numbers &lt;n&gt;.</summary>
    internal static string Norm(string? s) =>
        Number.Replace(Date.Replace((s ?? "").Trim().ToLowerInvariant(), "<дата>"), "<n>");

    /// <summary>Fingerprints of the dates, amounts, tax ids and numbers in a text; the text itself is dropped.</summary>
    private void Prints(string? text, Dictionary<string, List<string>> values)
    {
        if (string.IsNullOrEmpty(text)) return;
        using var mac = new HMACSHA256(key);
        foreach (var (kind, re) in Kinds)
            text = re.Replace(text, m =>
            {
                var v = Regex.Replace(m.Value, @"[\s\u00a0]", "").Replace(',', '.');
                var print = Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes(v)), 0, 4).ToLowerInvariant();
                if (!values.TryGetValue(kind, out var list)) values[kind] = list = [];
                if (!list.Contains(print)) list.Add(print);
                return " ";
            });
    }

    private static byte[] NewKey()
    {
        var k = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(k);
        return k;
    }

    public JsonObject ToJson() => new()
    {
        ["episode"] = episode,
        ["task"] = Task,
        ["started"] = Started,
        ["stopped"] = stopped,
        ["steps"] = new JsonArray(Steps.Select(s => (JsonNode?)new JsonObject
        {
            ["n"] = s.N, ["ts"] = s.Ts, ["verb"] = s.Verb, ["app"] = s.App, ["window"] = s.Window,
            ["element"] = s.Element, ["role"] = s.Role,
            ["values"] = new JsonObject(s.Values.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key,
                new JsonArray(kv.Value.Select(v => (JsonNode?)v).ToArray())))),
            ["fields"] = new JsonArray(s.Fields.Select(f => (JsonNode?)f).ToArray()),
        }).ToArray()),
    };

    /// <summary>Одна строка шага для просмотра перед отправкой.</summary>
    public static string Describe(Step s)
    {
        static string Q(string? x) => L.T("«", "“") + x + L.T("»", "”");
        var at = string.IsNullOrEmpty(s.App) ? "" : " · " + s.App;
        var line = s.Verb switch
        {
            "rec.start" => L.T("Начало записи: ", "Recording started: ") + Q(s.Element),
            "win.focus" => L.T("Окно ", "Window ") + Q(s.Window) + at,
            "ui.click" => (s.Role == "button" ? L.T("Нажата кнопка ", "Pressed ") : L.T("Нажато ", "Clicked ") + s.Role + " ")
                          + Q(s.Element) + at,
            "field.change" => L.T("Изменено поле ", "Changed field ") + Q(s.Element) + at,
            "clip.copy" => L.T("Скопировано", "Copied") + at,
            "rec.stop" => L.T("Конец записи", "Recording stopped"),
            _ => s.Verb + at
        };
        if (s.Values.Count > 0)
            line += " · " + string.Join(", ", s.Values.SelectMany(kv => kv.Value.Select(v => kv.Key switch
            {
                "num" => L.T("номер", "number"), "amount" => L.T("сумма", "amount"),
                "inn" => L.T("ИНН", "tax id"), "date" => L.T("дата", "date"), _ => kv.Key
            } + " #" + v)));
        if (s.Fields.Contains("paste")) line += L.T(" · вставлено из скопированного", " · pasted from a copy");
        return line;
    }

    public sealed class Step
    {
        public int N { get; set; }
        public DateTime Ts { get; set; }
        public string Verb { get; set; } = "";
        public string? App { get; set; }
        public string? Window { get; set; }
        public string? Element { get; set; }
        public string? Role { get; set; }
        /// <summary>Kind (num, amount, inn, date) → fingerprints.</summary>
        public Dictionary<string, List<string>> Values { get; } = [];
        public List<string> Fields { get; } = [];
    }
}
