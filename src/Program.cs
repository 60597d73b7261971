using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;

internal static class Program
{
    private static readonly CanonSession Canon = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [STAThread]
    public static void Main(string[] args)
    {
        // When the variable is set, even to an empty string, the default folder is not tried; only
        // a non-blank result changes the native DLL search path.
        var sdkDirectory = Environment.GetEnvironmentVariable("WELMETRO_CANON_EDSDK_DIR")
            ?? (Directory.Exists(@"C:\aa\Windows\EDSDK_64\Dll") ? @"C:\aa\Windows\EDSDK_64\Dll" : "");
        if (!string.IsNullOrWhiteSpace(sdkDirectory))
            Native.SetDllDirectory(sdkDirectory);

        Console.OutputEncoding = System.Text.Encoding.UTF8;

        var inputQueue = new BlockingCollection<string>();
        // Standard input is read on a background thread so the main thread can keep pumping camera
        // events between requests; end of input calls CompleteAdding, which ends the main loop
        // once the queue is empty.
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = Console.In.ReadLine()) is not null) inputQueue.Add(line);
            inputQueue.CompleteAdding();
        }) { IsBackground = true, Name = "Canon bridge input" };
        reader.Start();

        while (!inputQueue.IsCompleted)
        {
            // Waits at most 20 ms for a line, and on timeout services pending camera events
            // instead of blocking.
            if (!inputQueue.TryTake(out var line, 20))
            {
                Canon.PumpEvents();
                continue;
            }

            Response response;
            Request? request = null;
            try
            {
                // A line that deserializes to null, such as the literal null, becomes an error
                // response rather than a crash.
                request = JsonSerializer.Deserialize<Request>(line, JsonOptions)
                    ?? throw new InvalidOperationException("Yêu cầu Canon không hợp lệ.");

                response = new Response(
                    request.Id,
                    true,
                    Dispatch(request),
                    null,
                    null,
                    null);

                // Shutdown writes its own response and leaves the loop, skipping the shared Write
                // below, so it is written once and Dispose follows.
                if (request.Command == "shutdown")
                {
                    Write(response);
                    break;
                }
            }
            catch (Exception error)
            {
                // If parsing failed, request is still null and the error reply carries no Id; a
                // CanonException code of 129 is written as 0x00000081.
                response = new Response(
                    request?.Id,
                    false,
                    null,
                    CanonErrors.UserMessage(error),
                    error is CanonException canonError ? $"0x{canonError.Code:X8}" : null,
                    error is CanonException operation ? operation.Operation : null);
            }

            Write(response);
            Canon.PumpEvents();
        }

        Canon.Dispose();
    }

    /// <summary>
    /// A missing Index defaults to camera 0, and an unknown command throws into the caller's error
    /// response.
    /// </summary>
    private static object Dispatch(Request request)
    {
        return request.Command switch
        {
            "status" => Canon.Status(),
            "list" => Canon.List(),
            "connect" => Canon.Connect(request.Index.GetValueOrDefault()),
            "liveView" => Canon.LiveView(),
            "capture" => Canon.Capture(),
            "settings" => Canon.Settings(),
            "setSetting" => Canon.SetSetting(request.Property, request.Value),
            "disconnect" => Canon.Disconnect(),
            "shutdown" => Canon.Disconnect(),
            _ => throw new InvalidOperationException("Lệnh Canon không được hỗ trợ."),
        };
    }

    private static void Write(Response value)
    {
        // Each response is one JSON line with camel-cased property names from the Web defaults.
        Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions));
    }

    private sealed record Request(string? Id, string Command, int? Index, string? Property, uint? Value);
    private sealed record Response(string? Id, bool Ok, object? Value, string? Error, string? Code, string? Stage);
}
