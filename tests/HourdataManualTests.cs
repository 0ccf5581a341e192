/*
 * Drives the running page over HTTP and checks its effects through files under the run folder. The
 * input is a seeded interactions.json, and the outputs are sqlserver.jsonl lines for
 * stored-procedure calls, raw-reply files under logs and mail files under mail/new. Each test tags
 * its records with a fresh GUID and counts only lines and files carrying that tag, because the
 * folder is shared. Poll retries each check because these effects can land after the HTTP reply.
 * xUnit runs one class's tests one at a time, which these need since each rewrites or moves shared
 * files.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// Runs against the site that stubs/start serves and reads what lands in run/.
public class HourdataManualTests
{
    const string Page = "http://localhost:8080/HourdataManual.aspx";
    static readonly string Run = FindRun();
    static readonly HttpClient Http = new();

    static string FindRun()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "run");
    }

    static T Poll<T>(Func<T?> find, string what) where T : class
    {
        // Returns the first non-null result of find, checking every 250 ms for 30 seconds; the
        // class constraint lets null mean not yet, so callers with no object to return pass "" as
        // a found marker.
        for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until; Thread.Sleep(250))
            if (find() is T found) return found;
        throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
    }

    // Writes the data file with two records of the hour two hours back and one of the hour before.
    static string WriteRecords()
    {
        var id = Guid.NewGuid().ToString("N");
        // Local time truncated to the hour: at 14:20 this gives hour 12 and before 11, so the
        // records fall at 12:05:30, 12:59:59 and 11:30:00, and only the first two belong to the
        // hour being fetched.
        var hour = DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH");
        var before = DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH");
        File.WriteAllText(Path.Combine(Run, "interactions.json"), $$"""
            [{"unique_id": "{{id}}-1", "call_datetime": "{{hour}}:05:30", "call_duration": "120", "agent_name": "Asha, K {lead}", "agent_email": null, "extra_field": "x"},
             {"unique_id": "{{id}}-2", "call_datetime": "{{hour}}:59:59", "call_duration": "n/a"},
             {"unique_id": "{{id}}-3", "call_datetime": "{{before}}:30:00", "call_duration": "60"}]
            """);
        return id;
    }

    static List<JsonNode> Calls(string id)
    {
        var record = Path.Combine(Run, "sqlserver.jsonl");
        // Each line is one JSON object per call; a missing file counts as no calls.
        return (File.Exists(record) ? File.ReadAllLines(record) : []).Where(l => l.Contains(id)).Select(l => JsonNode.Parse(l)!).ToList();
    }

    [Fact]
    public async Task PageLoadStoresTheHourAndLogsTheReply()
    {
        var id = WriteRecords();
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync(Page)).StatusCode);

        var call = Poll(() => Calls(id).FirstOrDefault(), "the stored procedure call");
        Assert.Equal("Insert_interactionAPIV2", (string?)call["procedure"]);
        Assert.Equal("@tblDisposition", (string?)call["parameter"]);
        var rows = call["rows"]!.AsArray();
        Assert.Equal(new[] { id + "-1", id + "-2" }, rows.Select(r => (string?)r!["unique_id"]));
        // The text duration "120" is stored as the number 120, while "n/a" in the second row
        // becomes null.
        Assert.Equal(120, (int?)rows[0]!["call_duration"]);
        Assert.Null(rows[1]!["call_duration"]);
        Assert.Equal(DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH") + ":05:30", (string?)rows[0]!["call_datetime"]);
        Assert.Equal("Asha, K {lead}", (string?)rows[0]!["agent_name"]);
        Assert.Null((string?)rows[0]!["agent_email"]);
        // Fields outside the table's columns are dropped, not passed on.
        Assert.False(rows[0]!.AsObject().ContainsKey("extra_field"));

        // Found by content, since the name carries only a 14-digit timestamp.
        var log = Poll(() => Directory.GetFiles(Path.Combine(Run, "logs"), "*_HoursLogCall.txt")
            .FirstOrDefault(f => File.ReadAllText(f).Contains(id + "-2")), "the raw-reply file");
        Assert.Matches(@"^\d{14}_HoursLogCall\.txt$", Path.GetFileName(log));
        Assert.Contains("DATA:[{\"interaction_details\"", File.ReadAllText(log));
        // The earlier hour's record is absent from the raw reply itself, so the fetch was limited
        // to the hour.
        Assert.DoesNotContain(id + "-3", File.ReadAllText(log));
    }

    [Fact]
    public async Task ButtonFetchesTheHourOnTheRequest()
    {
        var id = WriteRecords();
        var form = await Http.GetStringAsync(Page);
        // Waits for the load's own call first, so the count checked after the click does not
        // include it.
        Poll(() => Calls(id).Count == 1 ? "" : null, "the load's call");
        // Reads a hidden field's value from the page, decoding HTML entities, so the postback
        // carries WebForms view state and event validation.
        string Field(string name) => WebUtility.HtmlDecode(Regex.Match(form, $"id=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value);
        var post = await Http.PostAsync(Page, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__VIEWSTATE"] = Field("__VIEWSTATE"),
            ["__EVENTVALIDATION"] = Field("__EVENTVALIDATION"),
            ["Button1"] = "Button",
        }));
        Assert.Equal(HttpStatusCode.OK, post.StatusCode);
        // The click stores the hour on the request; the postback starts no second fetch.
        Thread.Sleep(3000);
        // Exactly one more call, from the click, after a fixed wait.
        Assert.Equal(2, Calls(id).Count);
    }

    static async Task<string> MailAfterLoad(string subject)
    {
        var inbox = Path.Combine(Run, "mail", "new");
        // Snapshot of existing mail files, so only mail sent after this load is matched.
        var seen = Directory.Exists(inbox) ? Directory.GetFiles(inbox).ToHashSet() : [];
        await Http.GetAsync(Page);
        return Poll(() => Directory.Exists(inbox) ? Directory.GetFiles(inbox).Where(f => !seen.Contains(f))
            .Select(File.ReadAllText).FirstOrDefault(m => m.Contains(subject)) : null, "the alert mail");
    }

    [Fact]
    public async Task FailuresMailSupport()
    {
        // With no data file the load's API request fails with a 500, which the mail must report.
        File.Delete(Path.Combine(Run, "interactions.json"));
        var mail = await MailAfterLoad("Error1");
        Assert.Matches(@"(?m)^Subject: .*Error1\r?$", mail);
        Assert.Matches(@"(?m)^From: .*<noreply@alerts\.example>\r?$", mail);
        Assert.Matches(@"(?m)^To: support@alerts\.example\r?$", mail);
        Assert.Contains("Content-Type: text/html", mail);
        Assert.Contains("System.Net.WebException", mail);
        Assert.Contains("(500) Internal Server Error", mail);

        // A failure outside the API call, here a missing log folder, is mailed too.
        WriteRecords();
        var logs = Path.Combine(Run, "logs");
        // Moving the folder away forces a failure; finally restores it for later tests.
        Directory.Move(logs, logs + "-away");
        try { Assert.Contains("System.IO.DirectoryNotFoundException", await MailAfterLoad("Error6")); }
        finally { Directory.Move(logs + "-away", logs); }
    }
}
