/*
 * Each test starts its own bridge through Bridge.WithStandIns. That bridge offers two cameras, the
 * EOS R6 at index 0 and the EOS 90D at index 1, and the sample JPEG as every image. Most tests
 * send connect first, because live view, capture and settings are sent only after it. Replies are
 * checked against the sample file's bytes or length, and error replies against their exact message
 * text.
 */
using System.Text.Json;

// Each command through the bridge, started with the stand-in camera and SDK of stubs/.
public class CameraTests
{
    private static JsonElement Setting(JsonElement settings, string key)
    {
        // Single throws if the key is missing or appears twice, so each key must occur once in the
        // settings array.
        return settings.GetProperty("settings").EnumerateArray().Single(setting => setting.GetProperty("key").GetString() == key);
    }

    [Fact]
    public void Status_shows_the_sdk_and_the_connected_camera()
    {
        using var bridge = Bridge.WithStandIns();
        var status = Bridge.Value(bridge.Send("status"));
        Assert.True(status.GetProperty("available").GetBoolean());
        // sdkPath must equal the folder given in WELMETRO_CANON_EDSDK_DIR.
        Assert.Equal(Bridge.StandIns, status.GetProperty("sdkPath").GetString());
        // Index 1 picks the second name in EDSDK_STUB_CAMERAS, which is why the model is the EOS
        // 90D.
        Bridge.Value(bridge.Send("connect", new { index = 1 }));
        status = Bridge.Value(bridge.Send("status"));
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal("Canon EOS 90D", status.GetProperty("model").GetString());
    }

    [Fact]
    public void List_gives_both_cameras()
    {
        using var bridge = Bridge.WithStandIns();
        var cameras = Bridge.Value(bridge.Send("list")).EnumerateArray().ToArray();
        Assert.Equal(2, cameras.Length);
        Assert.Equal(1, cameras[1].GetProperty("index").GetInt32());
        Assert.Equal("Canon EOS 90D", cameras[1].GetProperty("description").GetString());
        // The two cameras must report different ports.
        Assert.NotEqual(cameras[0].GetProperty("port").GetString(), cameras[1].GetProperty("port").GetString());
    }

    [Fact]
    public void Connect_starts_live_view_or_refuses_an_index_with_no_camera()
    {
        using var bridge = Bridge.WithStandIns();
        // With two cameras, index 2 is one past the last and is refused; the same bridge then
        // still connects index 0.
        Assert.Equal("Không tìm thấy máy Canon đã chọn.", Bridge.Error(bridge.Send("connect", new { index = 2 })));
        var connected = Bridge.Value(bridge.Send("connect", new { index = 0 }));
        Assert.Equal("Canon EOS R6", connected.GetProperty("model").GetString());
        Assert.True(connected.GetProperty("liveViewSupported").GetBoolean());
        Assert.True(connected.GetProperty("captureSupported").GetBoolean());
        Assert.Equal("EvfReady", connected.GetProperty("state").GetString());
        // firstFrameBytes must equal the size in bytes of the sample file.
        Assert.Equal(new FileInfo(Bridge.Picture).Length, connected.GetProperty("firstFrameBytes").GetInt64());
    }

    [Fact]
    public void LiveView_gives_the_picture_each_time()
    {
        using var bridge = Bridge.WithStandIns();
        Bridge.Value(bridge.Send("connect", new { index = 0 }));
        Assert.Equal(File.ReadAllBytes(Bridge.Picture), Bridge.Image(Bridge.Value(bridge.Send("liveView"))));
        // A second call must return the same bytes again.
        Assert.Equal(File.ReadAllBytes(Bridge.Picture), Bridge.Image(Bridge.Value(bridge.Send("liveView"))));
    }

    [Fact]
    public void Capture_gives_the_picture()
    {
        using var bridge = Bridge.WithStandIns();
        Bridge.Value(bridge.Send("connect", new { index = 0 }));
        Assert.Equal(File.ReadAllBytes(Bridge.Picture), Bridge.Image(Bridge.Value(bridge.Send("capture"))));
    }

    [Fact]
    public void Settings_give_values_and_allowed_values_and_kelvin_only_with_manual_white_balance()
    {
        using var bridge = Bridge.WithStandIns();
        Bridge.Value(bridge.Send("connect", new { index = 0 }));
        var settings = Bridge.Value(bridge.Send("settings"));
        foreach (var key in new[] { "shutter", "aperture", "iso", "wb" })
        {
            var setting = Setting(settings, key);
            Assert.True(setting.GetProperty("writable").GetBoolean());
            // Values are read as unsigned 32-bit numbers, and the current one must be among the
            // allowed ones.
            Assert.Contains(setting.GetProperty("value").GetUInt32(), setting.GetProperty("values").EnumerateArray().Select(value => value.GetUInt32()));
        }
        Assert.False(Setting(settings, "kelvin").GetProperty("writable").GetBoolean());
        // setSetting replies with the whole settings list, so the kelvin check needs no separate
        // settings call.
        settings = Bridge.Value(bridge.Send("setSetting", new { property = "wb", value = 9 }));
        Assert.True(Setting(settings, "kelvin").GetProperty("writable").GetBoolean());
    }

    [Fact]
    public void SetSetting_sets_allowed_values_and_refuses_others()
    {
        using var bridge = Bridge.WithStandIns();
        Bridge.Value(bridge.Send("connect", new { index = 0 }));
        var iso = Setting(Bridge.Value(bridge.Send("settings")), "iso");
        // Takes the first allowed value that differs from the current one, so the change can be
        // seen. First throws if only one value is allowed.
        var newIso = iso.GetProperty("values").EnumerateArray().Select(value => value.GetUInt32()).First(value => value != iso.GetProperty("value").GetUInt32());
        Assert.Equal(newIso, Setting(Bridge.Value(bridge.Send("setSetting", new { property = "iso", value = newIso })), "iso").GetProperty("value").GetUInt32());
        // Reading the settings again shows the new ISO stayed set.
        Assert.Equal(newIso, Setting(Bridge.Value(bridge.Send("settings")), "iso").GetProperty("value").GetUInt32());
        // 12345 is not in the allowed list, so it is refused.
        Assert.Equal("Camera không cho phép giá trị này trong chế độ chụp hiện tại.", Bridge.Error(bridge.Send("setSetting", new { property = "iso", value = 12345 })));
        // The order matters: kelvin is refused here, and only after wb is set to 9 does the same
        // 6500 succeed.
        Assert.Equal("Chọn cân bằng trắng Chỉnh tay (K) trước khi chỉnh số K.", Bridge.Error(bridge.Send("setSetting", new { property = "kelvin", value = 6500 })));
        Bridge.Value(bridge.Send("setSetting", new { property = "wb", value = 9 }));
        Assert.Equal(6500u, Setting(Bridge.Value(bridge.Send("setSetting", new { property = "kelvin", value = 6500 })), "kelvin").GetProperty("value").GetUInt32());
    }

    [Fact]
    public void Disconnect_ends_the_session()
    {
        using var bridge = Bridge.WithStandIns();
        Bridge.Value(bridge.Send("connect", new { index = 0 }));
        Assert.True(Bridge.Value(bridge.Send("disconnect")).GetProperty("disconnected").GetBoolean());
        // Only the code field is checked; the reply's ok flag is not.
        Assert.Equal("0x000000C1", bridge.Send("liveView").GetProperty("code").GetString());
    }

    [Fact]
    public void A_second_bridge_cannot_take_the_sdk()
    {
        using var first = Bridge.WithStandIns();
        // The first bridge sends list and stays running while the second one asks. StartsWith lets
        // the message carry more text after this sentence.
        Bridge.Value(first.Send("list"));
        using var second = Bridge.WithStandIns();
        Assert.StartsWith("Một tiến trình Welmetro khác đang quản lý máy Canon.", Bridge.Error(second.Send("list")));
    }
}
