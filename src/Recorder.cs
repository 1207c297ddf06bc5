using System.Text.Json.Nodes;

namespace CyraLor;

/// <summary>SKELETON until the routine-recording issue lands.</summary>
internal sealed class Recorder(string task) : IDisposable
{
    public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(30);
    public string Task { get; } = task;
    public DateTime Started { get; private set; } = DateTime.UtcNow;
    public List<Step> Steps { get; } = [];
    public event Action? Changed;
    public void Start() { Started = DateTime.UtcNow; Changed?.Invoke(); }
    public void Stop() { }
    public void Dispose() { }
    public JsonObject ToJson() => new() { ["episode"] = Guid.NewGuid().ToString("N"), ["task"] = Task };
    public static string Describe(Step s) => s.Verb + " " + s.App + " " + s.Window + " " + s.Element;

    public sealed class Step
    {
        public int N { get; set; }
        public DateTime Ts { get; set; }
        public string Verb { get; set; } = "";
        public string? App { get; set; }
        public string? Window { get; set; }
        public string? Element { get; set; }
        public string? Role { get; set; }
        public Dictionary<string, List<string>> Values { get; } = [];
        public List<string> Fields { get; } = [];
    }
}

/// <summary>SKELETON until the routine-recording issue lands.</summary>
internal static class RecordSelfTest
{
    public static int Target(string title) => 1;
    public static int Run(string report) => 1;
}
