/*
 * Exercises CabinetClient's device-code linking, its account and ticket calls, episode upload and
 * Routine's on-disk queue against servers from the shared fixture. Every test uses the server
 * started with --approve c12345 --interval 1. Some tests also ask for servers with --expires 1 or
 * --no-consent, or aim at a free port where nothing listens. Link runs the whole linking flow and
 * returns the token.
 */
using System.Text.Json.Nodes;
using CyraLor;
using Ingest = CyraLor.CabinetClient.Ingest;

namespace CyraLor.Tests;

/// <summary>CabinetClient and Routine's queue against the cabinet stand-in. Tests that touch
/// Routine.QueueDir share the "Routine queue" collection, so they never run side by side.</summary>
[Collection("Routine queue")]
public class CabinetTests(CabinetStandIn stand) : IClassFixture<CabinetStandIn>
{
    /// <summary>
    /// stand.Get caches servers by their options, so every call here returns the same running
    /// server; only the client is new.
    /// </summary>
    private CabinetClient Main() => new(stand.Get("--approve", "c12345", "--interval", "1").Uri);

    /// <summary>What a person does on the verification page: allow or deny the code.</summary>
    private static async Task Confirm(Uri server, string userCode, string action)
    {
        using var http = new HttpClient();
        using var r = await http.PostAsync(new Uri(server, "/device"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["user_code"] = userCode, ["action"] = action }));
        r.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Start a code, allow it on the server, then poll a single time; the token from that poll is
    /// taken as non-null.
    /// </summary>
    private static async Task<string> Link(CabinetClient api)
    {
        var code = await api.StartAsync(default);
        await Confirm(api.Server, code.UserCode, "allow");
        return (await api.PollAsync(code.DeviceCodeValue, default)).Token!;
    }

    [Fact]
    public async Task LinkingPollsUntilConfirmedThenReadsTheAccountAndProject()
    {
        var api = Main();
        var code = await api.StartAsync(default);
        Assert.Contains(code.UserCode, code.VerificationUriComplete);
        // PollAsync gives (token, user, slow). The first poll of an unconfirmed code is simply
        // pending, and a second poll made at once sets slow.
        Assert.Equal((null, null, false), await api.PollAsync(code.DeviceCodeValue, default));
        Assert.Equal((null, null, true), await api.PollAsync(code.DeviceCodeValue, default));   // too soon
        await Confirm(api.Server, code.UserCode, "allow");
        // After a slow answer the poll interval grows by 5 s, so with Interval 1 the wait is 6.3
        // s, which leaves 0.3 s of margin.
        await Task.Delay(TimeSpan.FromSeconds(code.Interval + 5.3));                           // RFC 8628: +5 s
        var (token, user, slow) = await api.PollAsync(code.DeviceCodeValue, default);
        Assert.False(slow);
        Assert.NotNull(token);
        var me = await api.GetAsync(token!, "/project/connector/me", 12345, default);
        Assert.Equal(user, (string?)me!["user"]!["name"]);
        // The bare me answer carries no approved project, while the entry for c12345, which this
        // server approves, gives 12345.
        Assert.Null(ProjectLaunch.ApprovedProject(me));
        Assert.Equal(12345, ProjectLaunch.ApprovedProject(await api.ProjectEntryAsync(token!, "c12345", default)));
    }

    [Fact]
    public async Task DeclinedAndExpiredCodesThrow()
    {
        var api = Main();
        var code = await api.StartAsync(default);
        await Confirm(api.Server, code.UserCode, "deny");
        var denied = await Assert.ThrowsAsync<CabinetException>(() => api.PollAsync(code.DeviceCodeValue, default));
        Assert.Contains("отклонили", denied.Message);   // the cabinet's own error_description

        // With --expires 1 the code lives one second, so polling after 1.5 s must throw the
        // localised expiry message.
        var shortLived = new CabinetClient(stand.Get("--expires", "1").Uri);
        code = await shortLived.StartAsync(default);
        await Task.Delay(1500);
        var expired = await Assert.ThrowsAsync<CabinetException>(() => shortLived.PollAsync(code.DeviceCodeValue, default));
        Assert.Equal(L.T("Код устарел — начните привязку заново.", "The code expired — start linking again."), expired.Message);
    }

    [Fact]
    public async Task RevokedTokenGivesNoTicketAndThrowsOnGet()
    {
        var api = Main();
        var token = await Link(api);
        // The ticket for the c12345 cabinet path is a URL on the same server.
        Assert.StartsWith(api.Server.ToString(), await api.WebTicketAsync(token, ProjectLaunch.CabinetPath("c12345"), default));
        await api.LogoutAsync(token);
        // After logout, WebTicketAsync gives null instead of throwing, while GetAsync raises
        // RevokedException.
        Assert.Null(await api.WebTicketAsync(token, null, default));
        await Assert.ThrowsAsync<RevokedException>(() => api.GetAsync(token, "/project/connector/me", null, default));
    }

    [Fact]
    public async Task EpisodeIsSentRefusedWithoutConsentOrFailsWithoutServer()
    {
        var server = stand.Get("--approve", "c12345", "--interval", "1");
        var api = new CabinetClient(server.Uri);
        var episode = new JsonObject { ["episode"] = "sent-" + Guid.NewGuid().ToString("N") };
        Assert.Equal(Ingest.Sent, await api.PostEpisodeAsync(await Link(api), 12345, episode));
        // The server saved exactly one file for this episode id, named NNNN-<id>.json.
        Assert.Single(Directory.GetFiles(server.Episodes, "*-" + episode["episode"] + ".json"));

        var off = new CabinetClient(stand.Get("--no-consent").Uri);
        Assert.Equal(Ingest.NoConsent, await off.PostEpisodeAsync(await Link(off), null, episode));
        // A free port with nothing listening makes the connection fail, and that maps to Failed
        // even with a dummy token.
        var none = new CabinetClient(new Uri("http://127.0.0.1:" + CabinetStandIn.FreePort() + "/"));
        Assert.Equal(Ingest.Failed, await none.PostEpisodeAsync("token", null, episode));
    }

    [Fact]
    public async Task SendQueuesWhatWasNotSent()
    {
        var api = Main();
        var off = new CabinetClient(stand.Get("--no-consent").Uri);
        var file = Path.Combine(Routine.QueueDir, "queued-test.json");
        try
        {
            Assert.Equal(Ingest.Sent, await Routine.SendAsync(api, await Link(api), 7, new JsonObject { ["episode"] = "queued-test" }));
            // Sent leaves nothing in the queue. The refused send below writes queued-test.json,
            // holding project_id and the original body.
            Assert.False(File.Exists(file));
            Assert.Equal(Ingest.NoConsent, await Routine.SendAsync(off, await Link(off), 7, new JsonObject { ["episode"] = "queued-test", ["task"] = "t" }));
            var item = JsonNode.Parse(File.ReadAllText(file))!;
            Assert.Equal(7, (long)item["project_id"]!);
            Assert.Equal("t", (string?)item["body"]!["task"]);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task FlushSendsAndDeletesInOrderAndStopsAtTheFirstRefusal()
    {
        var server = stand.Get("--approve", "c12345", "--interval", "1");
        var api = new CabinetClient(server.Uri);
        var token = await Link(api);
        // The queue is emptied first, so that only the five episodes below are in it.
        if (Directory.Exists(Routine.QueueDir)) Directory.Delete(Routine.QueueDir, true);
        try
        {
            // "bad id" cannot name a file on the cabinet, which refuses that episode.
            foreach (var id in new[] { "f1", "f2", "bad id", "f3", "f4" })
                Assert.Equal(Ingest.Failed, await Routine.SendAsync(api, null, null, new JsonObject { ["episode"] = id }));
            // The test takes GetFiles' order as the order FlushQueueAsync sends in: everything
            // before "bad id" should arrive, and the rest should stay queued.
            var order = Directory.GetFiles(Routine.QueueDir, "*.json").Select(Path.GetFileNameWithoutExtension).ToList();
            var bad = order.IndexOf("bad id");

            // The flush stops at the refused episode. That episode and all after it stay queued,
            // while the earlier ones are received and deleted.
            await Routine.FlushQueueAsync(api, token);
            Assert.Equal(order.Skip(bad).OrderBy(x => x), Queued());
            Assert.Equal(order.Take(bad), Received());

            // Removing the refused file lets the second flush send the remaining episodes.
            File.Delete(Path.Combine(Routine.QueueDir, "bad id.json"));
            await Routine.FlushQueueAsync(api, token);
            Assert.Empty(Queued());
            Assert.Equal(order.Where(x => x != "bad id"), Received());
        }
        finally { if (Directory.Exists(Routine.QueueDir)) Directory.Delete(Routine.QueueDir, true); }

        // Received sorts by the NNNN prefix and drops those five characters ("0003-f2" gives
        // "f2"). It keeps only f1 to f4, since the shared server also holds episodes from the
        // other tests.
        IEnumerable<string> Queued() => Directory.GetFiles(Routine.QueueDir, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x);
        // The stand-in stores episodes as NNNN-<id>.json in the order they arrive.
        IEnumerable<string> Received() => Directory.GetFiles(server.Episodes).Select(Path.GetFileNameWithoutExtension).OrderBy(x => x)
            .Select(x => x.Substring(5)).Where(x => x is "f1" or "f2" or "f3" or "f4");
    }
}
