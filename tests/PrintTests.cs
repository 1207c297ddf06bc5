/*
 * Tests the printing code against a real CUPS queue and a local HTTPS sheet server. SheetServer is
 * a class fixture: xUnit builds it once for PrintTests. It compiles and starts the server project
 * over a temporary directory holding one generated PDF, then kills the process and deletes the
 * directory after the last test. The link tests pass PrintJob.Run an address whose path names that
 * PDF, then read the queue's output file and the report log in that directory. The other tests
 * call PrintJob methods directly.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using CyraLor;

namespace CyraLor.Tests;

// Builds and starts the sheet server stand-in with one sheet. Needs CUPS with the default queue
// "office" → file:///tmp/office.prn and stubs/sheet-host.sh run once (README).
public sealed class SheetServer : IDisposable
{
    /// <summary>
    /// Unique per fixture, so runs never share sheets or logs; the server is pointed at it with
    /// --sheets.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "sheets-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read by Reports; the file is absent until the first report is written there.
    /// </summary>
    public string Log => Path.Combine(Dir, "printed.log");
    private readonly Process server;

    public SheetServer()
    {
        // Probing first tells a leftover server apart from this one; otherwise the start wait
        // below would succeed at once on the old one.
        if (Open()) throw new InvalidOperationException("127.0.0.1:443 is taken: stop the running sheet server");
        // The folder and file name match the path segment g/north/0123456789abcdef in
        // PrintTests.Sheet, minus the .pdf extension.
        Directory.CreateDirectory(Path.Combine(Dir, "g", "north"));
        File.WriteAllBytes(Path.Combine(Dir, "g", "north", "0123456789abcdef.pdf"), PrintTests.TwoPages());
        // Here returns this source file's path as recorded at compile time, so the stubs project
        // is found relative to the source tree, not the test output folder.
        var project = Path.Combine(Path.GetDirectoryName(Here())!, "..", "stubs", "SheetServer");
        // The build must finish before the built assembly is launched.
        using (var build = Process.Start(new ProcessStartInfo("dotnet", $"build -v q \"{project}\"") { UseShellExecute = false })!)
            build.WaitForExit();
        server = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(project, "bin", "Debug", "net10.0", "SheetServer.dll")}\" --sheets \"{Dir}\"") { UseShellExecute = false })!;
        // Polls until the process exits or the port accepts, for up to 60 s; each failed Open
        // sleeps 200 ms, which paces the loop. A timeout and an exited process both end in the
        // exception.
        if (!SpinWait.SpinUntil(() => server.HasExited || Open(), 60000) || server.HasExited)
            throw new InvalidOperationException("the sheet server did not start");
    }

    private static bool Open()
    {
        // Any completed TCP connect counts as open; the socket is closed right away.
        try { using var c = new TcpClient("127.0.0.1", 443); return true; }
        catch (SocketException) { Thread.Sleep(200); return false; }
    }

    private static string Here([CallerFilePath] string f = "") => f;

    public void Dispose()
    {
        // Kill then WaitForExit, so the process no longer holds files in Dir when it is deleted
        // recursively.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// IClassFixture makes xUnit create one SheetServer before the first test here and dispose it after
/// the last, so all tests share one server and one log.
/// </summary>
public class PrintTests(SheetServer sheets) : IClassFixture<SheetServer>
{
    private const string Sheet = "norrorio-print:https://n8n.norrorio.example/p/g/north/0123456789abcdef";
    /// <summary>
    /// The file the office queue writes to, per the setup comment on SheetServer.
    /// </summary>
    private const string Prn = "/tmp/office.prn";

    /// <summary>A portrait A4 page and a landscape one, each with a stroke.</summary>
    internal static byte[] TwoPages()
    {
        // Object 5 is one content stream used by both pages; its Length 23 is the exact character
        // count of the operators between stream and endstream.
        string[] objs = ["<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Contents 5 0 R>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 842 595]/Contents 5 0 R>>",
            "<</Length 23>>stream\n9 w 40 40 m 500 500 l S\nendstream"];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        // at.Count after the Add is the object number, so numbering starts at 1; the offset is
        // taken before appending, which is where the xref entry must point.
        foreach (var o in objs) { at.Add(pdf.Length); pdf.Append($"{at.Count} 0 obj\n{o}\nendobj\n"); }
        var xref = pdf.Length;
        // Entry 0 is the required free-list head, so the table size and the trailer Size are the
        // object count plus one, here 6.
        pdf.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        // Each in-use entry is a 10-digit zero-padded byte offset; the first object starts after
        // the 9-character header, so it becomes 0000000009.
        foreach (var a in at) pdf.Append($"{a:D10} 00000 n \n");
        pdf.Append($"trailer\n<</Size {objs.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        // ASCII keeps one byte per character, so the StringBuilder lengths recorded above are the
        // true byte offsets.
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static bool Idle()
    {
        using var p = Process.Start(new ProcessStartInfo("lpstat", "-o") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // lpstat -o lists pending jobs; blank output means the queue is empty.
        return p.StandardOutput.ReadToEnd().Trim() == "";
    }

    /// <summary>
    /// Returns an empty array before the log exists, so callers can still compare counts.
    /// </summary>
    private string[] Reports() => File.Exists(sheets.Log) ? File.ReadAllLines(sheets.Log) : [];

    [Fact]
    public void PrintTestWritesBothPagesUpright()
    {
        var ps = Path.GetTempFileName();
        // The checks below read only the PostScript written to the temporary file ps.
        PrintJob.Print(TwoPages(), "NORRORIO print-test", "office", ps);
        // Mono puts every page of a job on the same portrait paper: the landscape page lies upright on it
        var boxes = Regex.Matches(File.ReadAllText(ps), @"%%PageBoundingBox: (\d+) (\d+) (\d+) (\d+)").Cast<Match>()
            .Select(m => (w: int.Parse(m.Groups[3].Value) - int.Parse(m.Groups[1].Value), h: int.Parse(m.Groups[4].Value) - int.Parse(m.Groups[2].Value)))
            .ToList();
        // Exactly one %%PageBoundingBox per page of TwoPages.
        Assert.Equal(2, boxes.Count);
        // Width is x2−x1 and height y2−y1; a box of 0 0 595 842 would give w 595, h 842. So the
        // first page must be taller than wide and the second wider than tall.
        Assert.True(boxes[0].w < boxes[0].h && boxes[1].w > boxes[1].h);
    }

    [Theory]
    [InlineData("nosuch", true, "нет принтера nosuch")]
    [InlineData("office", false, "PDF не читается")]
    public void PrintTestFailsWithItsMessage(string printer, bool pdf, string message)
    {
        // Covers an unknown printer with a valid PDF, and a known printer with bytes that are not
        // a PDF; only the message prefix is fixed, so detail may follow it.
        var e = Assert.Throws<PrintFailure>(() =>
            PrintJob.Print(pdf ? TwoPages() : Encoding.ASCII.GetBytes("hello"), "t", printer, Path.GetTempFileName()));
        Assert.StartsWith(message, e.Message);
    }

    [Fact]
    public void LinkPrintsTheSheetAndReports()
    {
        // Waits for earlier jobs to drain, so none of them writes into Prn after it is deleted.
        Assert.True(SpinWait.SpinUntil(Idle, 60000));
        // Deleting first makes the existence check below prove that this run produced the file.
        File.Delete(Prn);
        Assert.Equal(0, PrintJob.Run(Sheet));
        // Run returns before printing ends; success means the file exists and the queue is empty
        // again.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Prn) && Idle(), 60000));
        Assert.StartsWith("%!PS", File.ReadAllText(Prn));
        // The last report names the sheet path, some pc value and an empty err field.
        Assert.Matches(@" g/north/0123456789abcdef pc=\S+ err=$", Reports().Last());
    }

    [Fact]
    public void MissingSheetReportsItsError()
    {
        // Only the sheet id differs, and no file by that name is in the server directory, so Run
        // returns 1 and the report carries the 404 reason.
        Assert.Equal(1, PrintJob.Run(Sheet.Replace("0123456789abcdef", "fedcba9876543210")));
        Assert.EndsWith("err=лист не получен: 404 нет такого листа", Reports().Last());
    }

    [Fact]
    public void ForeignLinkFetchesNothing()
    {
        // Counted before the run. A link whose path segment is x instead of g or t must be refused
        // with exit 2 before anything is reported, so the count stays the same.
        var before = Reports().Length;
        Assert.Equal(2, PrintJob.Run("norrorio-print:https://n8n.norrorio.example/p/x/north/0123456789abcdef"));
        Assert.Equal(before, Reports().Length);
    }

    [Theory]
    [InlineData(Sheet, true)]
    [InlineData("NORRORIO-PRINT:https://n8n.norrorio.example/p/t/ivanov/2024-05-01/0123456789abcdef", true)]
    [InlineData("norrorio-print://https://n8n.norrorio.example/p/g/north/0123456789abcdef/", true)]
    [InlineData("norrorio-print:https%3A%2F%2Fn8n.norrorio.example%2Fp%2Fg%2Fnorth%2F0123456789abcdef", true)]
    [InlineData("norrorio-print:https://n8n.norrorio.example/p/g/north/0123456789abcdef?x=1#top", true)]
    [InlineData("norrorio-print:https://n8n.norrorio.example/p/g/north/0123456789abcdef/?x=1", true)]
    [InlineData("norrorio-print:https://n8n.norrorio.example.evil.com/p/g/north/0123456789abcdef", false)]
    [InlineData("norrorio-print:https://evil.example/p/g/north/0123456789abcdef", false)]
    [InlineData("norrorio-print:http://n8n.norrorio.example/p/g/north/0123456789abcdef", false)]
    public void ParseAcceptsOnlySheetAddresses(string arg, bool ok)
    {
        // Accepted spellings vary the scheme's case, an extra //, percent-encoding, a trailing
        // slash, a query and a fragment, plus the t form with more segments. Each must come back
        // as a bare https address ending in the id. Refused are a longer host, another host and
        // plain http.
        var url = PrintJob.Parse(arg);
        Assert.Equal(ok, url is not null);
        if (ok) Assert.Matches("^https://n8n.norrorio.example/p/[gt]/[^?#]+/0123456789abcdef$", url);
    }

    [Fact]
    public void MergePolicyKeepsOthersEntries()
    {
        // A list holding only another program's entry.
        const string other = "[{\"protocol\":\"zoommtg\",\"allowed_origins\":[\"*\"]}]";
        var on = PrintJob.MergePolicy(other, true);
        // Adding again leaves the text unchanged, so adding is idempotent.
        Assert.Equal(on, PrintJob.MergePolicy(on, true));
        Assert.Equal(2, System.Text.Json.Nodes.JsonNode.Parse(on)!.AsArray().Count);
        // Removing restores the original string exactly.
        Assert.Equal(other, PrintJob.MergePolicy(on, false));
        // Unparsable text is returned as is when removing, but replaced by a fresh list when
        // adding.
        Assert.Equal("{broken", PrintJob.MergePolicy("{broken", false));
        Assert.Equal(PrintJob.MergePolicy(null, true), PrintJob.MergePolicy("{broken", true));
        // Removing the only own entry yields null, not an empty list.
        Assert.Null(PrintJob.MergePolicy(PrintJob.MergePolicy(null, true), false));
    }
}
