// The bridge with no camera and no EDSDK to load.
public class WithoutSdkTests
{
    [Fact]
    public void Status_answers_without_sdk()
    {
        // No environment is given, so the constructor leaves no EDSDK variables set.
        using var bridge = new Bridge();
        var status = Bridge.Value(bridge.Send("status"));
        Assert.False(status.GetProperty("available").GetBoolean());
        Assert.False(status.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void Bad_lines_are_refused_and_the_next_line_is_answered()
    {
        using var bridge = new Bridge();
        // SendLine is used because the reply to a non-JSON line has no id to match.
        var notJson = bridge.SendLine("not json");
        Assert.NotEmpty(Bridge.Error(notJson));
        // "null" is valid JSON but not an object, and gets its own message.
        Assert.Equal("Yêu cầu Canon không hợp lệ.", Bridge.Error(bridge.SendLine("null")));
        Assert.Equal("Lệnh Canon không được hỗ trợ.", Bridge.Error(bridge.Send("format")));
        // A good reply after the bad lines shows the bridge kept reading.
        Assert.True(bridge.Send("status").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void List_without_edsdk_asks_for_its_folder()
    {
        using var bridge = new Bridge();
        Assert.Equal("Không tìm thấy Canon EDSDK 64-bit. Hãy cấu hình WELMETRO_CANON_EDSDK_DIR.", Bridge.Error(bridge.Send("list")));
    }

    [Fact]
    public void Shutdown_answers_then_exits()
    {
        using var bridge = new Bridge();
        Bridge.Value(bridge.Send("shutdown"));
        // The reply comes before exit, and exit must happen within 10 seconds with code 0.
        Assert.True(bridge.Process.WaitForExit(10000));
        Assert.Equal(0, bridge.Process.ExitCode);
    }
}
