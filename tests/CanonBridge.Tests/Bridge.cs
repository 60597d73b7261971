/*
 * Each test owns one bridge process, started from the CanonBridge.dll beside the test assembly.
 * The EDSDK folder and library path variables are removed, so only what the caller passes reaches
 * the child. Requests go out as one JSON object per line on its standard input, and each reply is
 * read back as one line from its standard output, so every send must be followed by exactly one
 * read, in order. Parallel test runs are turned off for the assembly because CameraTests shows a
 * second bridge running at the same time is refused the SDK.
 */
using System.Diagnostics;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the built bridge as its own process and talks to it one JSON line at a time, as the salon app does.
internal sealed class Bridge : IDisposable
{
    /// <summary>
    /// Computed once, when the type is first used, by climbing from the test output folder.
    /// </summary>
    public static readonly string Root = FindRoot();
    private readonly Process process;

    public Bridge(IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "CanonBridge.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        // Dropping these inherited variables makes new Bridge() run without an EDSDK even on a
        // machine that has one configured; WithStandIns sets them again explicitly.
        start.Environment.Remove("WELMETRO_CANON_EDSDK_DIR");
        start.Environment.Remove("LD_LIBRARY_PATH");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }
        // Both streams are redirected, so SendLine can write requests and read replies directly.
        process = Process.Start(start)!;
    }

    public static string StandIns => Path.Combine(Root, "stubs", "out");

    public static string Picture => Path.Combine(Root, "stubs", "sample.jpg");

    public Process Process => process;

    // The bridge as the README starts it with the stand-ins in stubs/, and two stand-in cameras.
    public static Bridge WithStandIns() => new(new Dictionary<string, string>
    {
        ["WELMETRO_CANON_EDSDK_DIR"] = StandIns,
        ["LD_LIBRARY_PATH"] = StandIns,
        ["EDSDK_STUB_IMAGE"] = Picture,
        ["EDSDK_STUB_CAMERAS"] = "Canon EOS R6;Canon EOS 90D",
    });

    public static byte[] Image(JsonElement value)
    {
        var image = value.GetProperty("image").GetString()!;
        Assert.StartsWith("data:image/jpeg;base64,", image);
        // The slice skips the 23-character prefix checked above, leaving only the base64 text to
        // decode into the JPEG bytes.
        return Convert.FromBase64String(image["data:image/jpeg;base64,".Length..]);
    }

    public JsonElement SendLine(string line)
    {
        process.StandardInput.WriteLine(line);
        // Waits at most 30 seconds for one reply line, so a hung bridge fails the test instead of
        // blocking it; null means the process closed its output.
        var response = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("The bridge closed its output.");
        return JsonDocument.Parse(response).RootElement;
    }

    public JsonElement Send(string command, object? fields = null)
    {
        // The anonymous object's properties become request fields. id and command are set
        // afterwards, so they overwrite any field of the same name. For "status", the id is
        // "status-id", and the reply must echo it back.
        var request = JsonSerializer.SerializeToNode(fields ?? new { })!.AsObject();
        request["id"] = command + "-id";
        request["command"] = command;
        var response = SendLine(request.ToJsonString());
        Assert.Equal(command + "-id", response.GetProperty("id").GetString());
        return response;
    }

    public static string Error(JsonElement response)
    {
        Assert.False(response.GetProperty("ok").GetBoolean());
        return response.GetProperty("error").GetString()!;
    }

    public static JsonElement Value(JsonElement response)
    {
        // The error text is passed as the assertion message, so a failed call shows why it failed.
        Assert.True(response.GetProperty("ok").GetBoolean(), response.GetProperty("error").GetString());
        return response.GetProperty("value");
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            // Closing input lets the bridge see end of input; if it has not exited within 10
            // seconds, it is killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(10000))
            {
                process.Kill();
            }
        }
        process.Dispose();
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent folders until one holds src/CanonBridge.csproj, which marks the repository
        // root.
        while (!File.Exists(Path.Combine(directory.FullName, "src", "CanonBridge.csproj")))
        {
            directory = directory.Parent!;
        }
        return directory.FullName;
    }
}
