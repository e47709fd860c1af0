/*
 * Runs the service's Core.MainCore on a background task with DOCS_SERVER_DIR pointed at a
 * temporary folder, then drives it over HTTP on localhost. StartService polls start_server until
 * the service answers, and StopService asks it to stop and checks that it ended with exit code 0.
 * Most checks come after the stop: they read the calculation folders written under the temporary
 * folder, finding each by the name on the first line of its calculation.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

// The service tests share port 8735, DOCS_SERVER_DIR and the current folder, so they stay in this one class.
public class ServiceTests
{
    private const string Api = "http://localhost:8735/api/v1";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder; the
    /// folder count of 2 in NewCalculationMakesCalculationObjects depends on that.
    /// </summary>
    private readonly string _serverDir = Directory.CreateTempSubdirectory().FullName;

    private static string Get(string url)
    {
        using HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Blocking on Result wraps request failures, including non-success statuses, in
        // AggregateException, which is what StartService's retry filter catches.
        return client.GetStringAsync(url).Result;
    }

    /// <summary>
    /// Unlike Get, this does not throw on an error status, so tests can assert on the 500 answers.
    /// </summary>
    private static HttpStatusCode Status(string url)
    {
        using HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        return client.GetAsync(url).Result.StatusCode;
    }

    private Task<int> StartService()
    {
        // Set before MainCore runs so the service works in this test's folder.
        Environment.SetEnvironmentVariable("DOCS_SERVER_DIR", _serverDir);
        Task<int> service = Task.Run(() => new Core().MainCore());
        // Retries up to 100 times, 100 ms apart, while the service task is still running; after
        // that, or if MainCore has already returned, the exception escapes and fails the test. A
        // wrong answer body fails at once, since the assertion's exception is not an
        // AggregateException.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                Assert.Equal("Successfull start server!", Get(Api + "/start_server"));
                return service;
            }
            catch (AggregateException) when (attempt < 100 && !service.IsCompleted)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static void StopService(Task<int> service)
    {
        Assert.Equal("Successfull stop server!", Get(Api + "/stop_server"));
        Assert.True(service.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(0, service.Result);
    }

    private string CalculationFolder(string name)
    {
        // Folders are named by Guid, so the name has to be read from calculation.txt; Single fails
        // on no match or on two calculations with the same name.
        return Directory.GetDirectories(_serverDir).Single(folder => File.ReadLines(Path.Combine(folder, "calculation.txt")).First() == name);
    }

    [Fact]
    public void StartAndStopServerAnswerAndEndWithZero()
    {
        Task<int> service = StartService();
        using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            // the second request goes on the connection that the first one kept alive
            Assert.Equal("Successfull start server!", client.GetStringAsync(Api + "/start_server").Result);
            Assert.Equal("Successfull start server!", client.GetStringAsync(Api + "/start_server").Result);
        }
        Assert.Equal(HttpStatusCode.OK, Status(Api + "/set_settings"));
        StopService(service);
    }

    [Fact]
    public void MissingServerFolderGivesMinusOne()
    {
        Environment.SetEnvironmentVariable("DOCS_SERVER_DIR", Path.Combine(_serverDir, "missing"));
        // Called directly rather than through StartService: a server folder that does not exist
        // makes MainCore return -1 without serving.
        Assert.Equal(-1, new Core().MainCore());
    }

    [Fact]
    public void NewCalculationMakesCalculationObjects()
    {
        Task<int> service = StartService();
        Assert.Equal("Successfull created new calculation!", Get(Api + "/new_calculation?name=Расчет&denotation=D-1"));
        // The empty name must fail without creating a folder; the count of 2 below checks that.
        Assert.Equal(HttpStatusCode.InternalServerError, Status(Api + "/new_calculation?name=&denotation=D-3"));
        Get(Api + "/new_calculation?name=Second&denotation=D-2");
        StopService(service);

        Assert.Equal(2, Directory.GetDirectories(_serverDir).Length);
        Assert.Equal(new[] { "Расчет", "D-1" }, File.ReadAllLines(Path.Combine(CalculationFolder("Расчет"), "calculation.txt")));
        Assert.Equal(new[] { "Second", "D-2" }, File.ReadAllLines(Path.Combine(CalculationFolder("Second"), "calculation.txt")));
    }

    [Fact]
    public void DownloadFilesListsInitialFilesOfTheNamedCalculation()
    {
        Task<int> service = StartService();
        Get(Api + "/new_calculation?name=Model&denotation=M-1");
        // The test makes initial/ itself, since creating a calculation writes only
        // calculation.txt.
        string initial = Directory.CreateDirectory(Path.Combine(CalculationFolder("Model"), "initial")).FullName;
        File.WriteAllText(Path.Combine(initial, "a.txt"), "a");
        File.WriteAllText(Path.Combine(initial, "b.csv"), "b");

        var files = JsonConvert.DeserializeObject<Dictionary<string, string>>(Get(Api + "/files/download_files?calculation_name=Model"));
        // An unknown calculation gives an empty JSON object, not an error status.
        Assert.Equal("{}", Get(Api + "/files/download_files?calculation_name=Unknown"));
        StopService(service);

        Assert.Equal(new Dictionary<string, string> { ["a.txt"] = Path.Combine(initial, "a.txt"), ["b.csv"] = Path.Combine(initial, "b.csv") }, files);
    }

    [Fact]
    public void UploadFilesWritesBesideWorkingFolderAndAttachesResults()
    {
        string workFolder = Directory.CreateTempSubdirectory().FullName;
        string currentFolder = Directory.CreateDirectory(Path.Combine(workFolder, "current")).FullName;
        string previousFolder = Directory.GetCurrentDirectory();
        // Uploaded files are expected in the parent of the current directory, so the current
        // directory is set to workFolder/current. The finally block restores it because the
        // current directory is shared by the whole process.
        Directory.SetCurrentDirectory(currentFolder);
        try
        {
            Task<int> service = StartService();
            Get(Api + "/new_calculation?name=Run&denotation=R-1");
            // A b'...' string wrapping a JSON object that maps file names to base64 contents. The
            // decoded contents are asserted below, and the "../escape.txt" entry checks how a name
            // with a parent step is handled.
            string data = Uri.EscapeDataString("b'{\"result.csv\": \"dCxwCjAsMQo=\", \"log.txt\": \"b2s=\", \"../escape.txt\": \"b2s=\"}'");
            Assert.Equal("Successfull upload files to TFlex DOCs", Get(Api + "/files/upload_files?calculation_name=Run&data=" + data));
            Assert.Equal(HttpStatusCode.InternalServerError, Status(Api + "/files/upload_files?calculation_name=Unknown&data=" + data));
            StopService(service);
        }
        finally
        {
            Directory.SetCurrentDirectory(previousFolder);
        }

        string results = Path.Combine(CalculationFolder("Run"), "results");
        foreach (string folder in new[] { workFolder, results })
        {
            Assert.Equal("t,p\n0,1\n", File.ReadAllText(Path.Combine(folder, "result.csv")));
            Assert.Equal("ok", File.ReadAllText(Path.Combine(folder, "log.txt")));
        }
        // Exactly two files means the "../escape.txt" entry was not attached.
        Assert.Equal(2, Directory.GetFiles(results).Length);
        // Relative to workFolder, "../escape.txt" would land in workFolder's parent, so the file
        // must not appear there.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(workFolder), "escape.txt")));
    }
}
