/*
 * Integration tests that run the built web program as a separate `dotnet` process on a free
 * loopback port and check it only through HTTP. `Server` picks the port, `Ready` starts the
 * process and polls until it answers, `Post` and `Get` wrap JSON calls, and `Dispose` kills the
 * process and deletes its working folder. Report tests post settings and a tree before asking for
 * a report, because the expected titles and rows depend on both.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace DataTrafficNetcore.Tests;

// Each test starts the built program through its own Main, as `dotnet DataTrafficNetcore.dll`,
// with a temporary content root; Settings/, Objects/ and Data/ are beside the dll (this folder).
public class BackEndTests
{
    static readonly string Bin = AppContext.BaseDirectory;
    static readonly HttpClient Http = new();

    sealed class Server : IDisposable
    {
        /// <summary>
        /// Becomes the child's working directory and is deleted in Dispose, so each test begins
        /// with an empty folder.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;
        public readonly int Port;
        public Process? Process;

        public Server()
        {
            // Binding to port 0 lets the OS pick an unused port. The listener is stopped at once
            // so the child can bind it, though another process could take it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        public string Url => "http://127.0.0.1:" + Port;

        public void Start()
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Root };
            // ArgumentList passes each item as a separate argument, so a path with spaces needs no
            // quoting.
            foreach (var arg in new[] { Path.Combine(Bin, "DataTrafficNetcore.dll"), "--Host", "127.0.0.1", "--Port", Port.ToString() })
                info.ArgumentList.Add(arg);
            Process = Process.Start(info);
        }

        public async Task<Server> Ready()
        {
            Start();
            // Allows up to 1200 tries at 100 ms, about two minutes, and stops early if the process
            // has exited. Any HTTP response, even an error status, counts as ready; only a failed
            // connection retries.
            for (var i = 0; i < 1200 && !Process!.HasExited; i++)
            {
                try { await Http.GetAsync(Url + "/api/Settings"); return this; }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            throw new Exception("the program did not start");
        }

        public async Task<string> Post(string path, object body)
        {
            var response = await Http.PostAsJsonAsync(Url + path, body);
            // Throws on a non-success status, so a test fails at the call that caused it.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public Task<JsonElement> Get(string path) => Http.GetFromJsonAsync<JsonElement>(Url + path);

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Waiting for exit afterwards lets the child
            // release its files before Root is deleted.
            if (Process != null && !Process.HasExited) Process.Kill(true);
            Process?.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Settings payload for the daily time window; only the start varies, and the finish is fixed
    /// at 18:00.
    /// </summary>
    static object[] Window(string start) =>
        new object[] { new { name = "startTime", value = start }, new { name = "finishTime", value = "18:00" } };

    /// <summary>
    /// Noon UTC keeps the timestamp on the same calendar date for time zones within 12 hours of
    /// UTC.
    /// </summary>
    static long Day(int day) => new DateTimeOffset(2026, 3, day, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();

    [Fact]
    public async Task SettingsSavedAreReadBack()
    {
        using var server = await new Server().Ready();
        Assert.Equal("OK", await server.Post("/api/Settings", new[] { new { name = "city", value = "Omsk" } }));
        var settings = await server.Get("/api/Settings");
        Assert.Equal("""[{"name":"city","value":"Omsk"}]""", settings.GetRawText());
    }

    [Fact]
    public async Task TreeSavedIsReadBack()
    {
        using var server = await new Server().Ready();
        Assert.Equal("OK", await server.Post("/api/Tree", new[] { new { name = "Hall", sn = "SN1", guid = "g-1" } }));
        var item = Assert.Single((await server.Get("/api/Tree")).EnumerateArray());
        Assert.Equal("Hall", item.GetProperty("name").GetString());
        Assert.Equal("SN1", item.GetProperty("sn").GetString());
        Assert.Equal("g-1", item.GetProperty("guid").GetString());
    }

    [Fact]
    public async Task DayReportHoldsTheInWindowRecordsOfThatDay()
    {
        var data = Directory.CreateDirectory(Path.Combine(Bin, "Data", "R1")).FullName;
        string Record(string time, int entered, int exited) =>
            $"\"StartTime\" : \"{time}\",\n\"EnteredSubtotal\" : {entered},\n\"ExitedSubtotal\" : {exited},\n";
        // Day files use unpadded month and day, as in 2026-3-5.json.
        File.WriteAllText(Path.Combine(data, "2026-3-4.json"), Record("2026-03-04 10:00:00", 1, 1));
        // With a 9:00–18:00 window, the 08:00 and 19:00 records fall outside it. The last record
        // has no ExitedSubtotal, so only the 10:30 and 12:15 rows are expected.
        File.WriteAllText(Path.Combine(data, "2026-3-5.json"), Record("2026-03-05 08:00:00", 2, 2)
            + Record("2026-03-05 10:30:00", 3, 4) + Record("2026-03-05 12:15:00", 5, 6) + Record("2026-03-05 19:00:00", 7, 7)
            + "\"StartTime\" : \"2026-03-05 19:10:00\",\n\"EnteredSubtotal\" : 9,\n"); // a record still being written
        File.WriteAllText(Path.Combine(data, "notes.txt"), "not a day's data");
        File.WriteAllText(Path.Combine(data, "2026-3-6.json"), Record("2026-03-06 10:00:00", 8, 8));

        using var server = await new Server().Ready();
        await server.Post("/api/Settings", Window("9:00"));
        await server.Post("/api/Tree", new[] { new { name = "Hall", sn = "R1" } });
        var report = await server.Get("/api/Reports/R1/" + Day(5));

        Assert.Contains("Hall", report.GetProperty("title").GetString());
        // Two headers, one for each value per row (entered and exited).
        Assert.Equal(2, report.GetProperty("headers").GetArrayLength());
        Assert.Equal(
            """[{"caption":"2026-03-05 10:30:00","values":["3","4"]},{"caption":"2026-03-05 12:15:00","values":["5","6"]}]""",
            report.GetProperty("items").GetRawText());
    }

    [Fact]
    public async Task ReportErrorsComeBackAsTitles()
    {
        Directory.CreateDirectory(Path.Combine(Bin, "Data", "OK1"));
        using var server = await new Server().Ready();
        await server.Post("/api/Settings", Window("9:00"));
        await server.Post("/api/Tree", new[] { new { name = "Hall", sn = "OK1" }, new { name = "Empty", sn = "NODATA" } });

        async Task<string> Error(string sn)
        {
            var report = await server.Get("/api/Reports/" + sn + "/" + Day(5));
            Assert.Equal(0, report.GetProperty("headers").GetArrayLength());
            Assert.Equal(0, report.GetProperty("items").GetArrayLength());
            var title = report.GetProperty("title").GetString()!;
            Assert.StartsWith("Error: ", title);
            return title;
        }

        // A serial absent from the tree yields an error title that names it.
        Assert.Contains("UNKNOWN", await Error("UNKNOWN"));
        // A serial in the tree with no Data folder yields an error title that contains the
        // expected folder path.
        Assert.Contains(Path.Combine(Bin, "Data", "NODATA"), await Error("NODATA"));
        // An unparseable start time makes even a device that has data return an error.
        await server.Post("/api/Settings", Window("9am"));
        await Error("OK1");
    }

    [Fact]
    public async Task RootServesIndexHtml()
    {
        // Built without Ready so that wwwroot/index.html can be written into Root before the
        // program starts.
        using var server = new Server();
        Directory.CreateDirectory(Path.Combine(server.Root, "wwwroot"));
        File.WriteAllText(Path.Combine(server.Root, "wwwroot", "index.html"), "<h1>front end</h1>");
        await server.Ready();
        Assert.Equal("<h1>front end</h1>", await Http.GetStringAsync(server.Url + "/"));
    }

    [Fact]
    public void StartOnABusyPortWritesCrashLog()
    {
        using var server = new Server();
        // Holding the chosen port open makes the program's bind fail. The finally block releases
        // the port even if the assertion fails.
        var busy = new TcpListener(IPAddress.Loopback, server.Port);
        busy.Start();
        try
        {
            server.Start();
            Assert.True(server.Process!.WaitForExit(120_000));
        }
        finally { busy.Stop(); }
        // The program is expected to leave exactly one line in crash.log in its working directory,
        // and that line names the port.
        var line = Assert.Single(File.ReadAllLines(Path.Combine(server.Root, "crash.log")));
        Assert.Contains(server.Port.ToString(), line);
    }
}
