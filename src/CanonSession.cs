/*
 * Wraps the EDSDK native session for one camera. It keeps a process-wide mutex and the SDK
 * lifetime, opens a session, tells the camera to save images to the host and starts Live View with
 * the PC as an output. It also reads and writes exposure settings and fires the shutter. Native
 * callbacks only run while EdsGetEvent is being pumped, so every wait loop here calls PumpEvents
 * or EdsGetEvent between sleeps. Errors become CanonException through CanonErrors.Check, and
 * UserMessage maps them to user-facing text.
 */
using System.Runtime.InteropServices;

internal sealed class CanonSession : IDisposable
{
    private const uint Ok = 0;
    private const uint PropertiesUnavailable = 0x50;
    private const uint PropertySaveTo = 0x0B;
    private const uint PropertyWhiteBalance = 0x106;
    private const uint PropertyColorTemperature = 0x107;
    private const uint PropertyIso = 0x402;
    private const uint PropertyAv = 0x405;
    private const uint PropertyTv = 0x406;
    private const uint PropertyEvfOutputDevice = 0x500;
    private const uint PropertyEvfMode = 0x501;
    private const uint EvfOutputToPc = 2;
    private const uint SaveToHost = 2;
    private const uint ObjectEventAll = 0x200;
    private const uint ObjectEventDirItemRequestTransfer = 0x208;
    private const uint ObjectEventDirItemRequestTransferDT = 0x209;
    private const uint StateEventAll = 0x300;
    private const uint StateEventShutDown = 0x301;
    private const uint StateEventWillSoonShutDown = 0x303;
    private const uint CameraCommandExtendShutDownTimer = 1;
    private const uint CameraCommandPressShutterButton = 4;

    /// <summary>
    /// Set once EdsInitializeSDK succeeds and cleared only by Dispose, so the SDK is initialized at
    /// most once per instance.
    /// </summary>
    private bool initialized;
    private Mutex? processMutex;
    private bool ownsMutex;
    /// <summary>
    /// Native camera handle; IntPtr.Zero means no open session, and EnsureConnected and PumpEvents
    /// both test it.
    /// </summary>
    private IntPtr camera;
    private string model = "";
    private bool liveViewSupported;
    private bool captureSupported;
    private SessionState state;
    /// <summary>
    /// Frame captured while Live View was starting; the next LiveView call returns it once and then
    /// clears it.
    /// </summary>
    private byte[]? firstLiveViewFrame;
    private long eventPumpCount;
    private long evfDownloadAttempts;
    /// <summary>
    /// Delegates are held in fields so they stay alive while native code keeps the function
    /// pointers registered in Connect.
    /// </summary>
    private readonly Native.ObjectEventHandler objectHandler;
    private readonly Native.StateEventHandler stateHandler;
    /// <summary>
    /// Non-null only while Capture is waiting; OnObjectEvent completes it, and OnStateEvent and
    /// Disconnect fail it.
    /// </summary>
    private TaskCompletionSource<byte[]>? pendingCapture;

    public CanonSession()
    {
        objectHandler = OnObjectEvent;
        stateHandler = OnStateEvent;
    }

    /// <summary>
    /// The named mutex is taken with a zero timeout, so a second process fails at once instead of
    /// blocking. The mutex is then held until Dispose releases it.
    /// </summary>
    private void EnsureSdk()
    {
        if (initialized)
        {
            return;
        }
        processMutex ??= new Mutex(false, @"Local\WelmetroCanonEDSDK");
        try
        {
            ownsMutex = processMutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            ownsMutex = true;
        }
        if (!ownsMutex)
        {
            throw new InvalidOperationException("Một tiến trình Welmetro khác đang quản lý máy Canon. Hãy đóng phiên Welmetro hoặc Canon probe còn chạy.");
        }
        CanonErrors.Check(Native.EdsInitializeSDK(), "Không khởi tạo được Canon EDSDK");
        initialized = true;
    }

    /// <summary>
    /// Works without a connection: availability only checks that both DLL files exist in the
    /// configured directory or the fallback one.
    /// </summary>
    public object Status()
    {
        var sdkDirectory = Environment.GetEnvironmentVariable("WELMETRO_CANON_EDSDK_DIR") ?? @"C:\aa\Windows\EDSDK_64\Dll";
        return new
        {
            available = File.Exists(Path.Combine(sdkDirectory, "EDSDK.dll")) && File.Exists(Path.Combine(sdkDirectory, "EdsImage.dll")),
            connected = camera != IntPtr.Zero,
            model,
            liveViewSupported,
            captureSupported,
            state = state.ToString(),
            sdkPath = sdkDirectory,
        };
    }

    /// <summary>
    /// Maps the public setting keys to EDSDK property IDs; any other key, including an empty one,
    /// throws.
    /// </summary>
    private static uint SettingProperty(string key) => key switch
    {
        "shutter" => PropertyTv,
        "aperture" => PropertyAv,
        "iso" => PropertyIso,
        "wb" => PropertyWhiteBalance,
        "kelvin" => PropertyColorTemperature,
        _ => throw new InvalidOperationException("Thông số camera không hợp lệ."),
    };

    /// <summary>
    /// Reads a 4-byte property; NotSupported and PropertiesUnavailable give null instead of an
    /// exception, so unsupported settings show up as unreadable rather than failing the whole
    /// Settings call.
    /// </summary>
    private uint? ReadSettingValue(string key)
    {
        EnsureConnected();
        var error = Native.EdsGetPropertyData(camera, SettingProperty(key), 0, 4, out uint value);
        if (error is CanonErrors.NotSupported or PropertiesUnavailable)
        {
            return null;
        }
        CanonErrors.Check(error, "Không đọc được thông số camera");
        return value;
    }

    private CameraSetting ReadSetting(string key)
    {
        var value = ReadSettingValue(key);
        if (value is null)
        {
            return new CameraSetting(key, null, Array.Empty<uint>(), false);
        }
        // Colour temperature is not taken from a property description: Range(25, 76) yields
        // 25..100, and times 100 that gives 2500, 2600 … 10000.
        if (key == "kelvin")
        {
            return new CameraSetting(key, value, Enumerable.Range(25, 76).Select(value => (uint)(value * 100)).ToArray(), true);
        }
        var descriptionError = Native.EdsGetPropertyDesc(camera, SettingProperty(key), out var description);
        if (descriptionError == CanonErrors.NotSupported || descriptionError == PropertiesUnavailable)
        {
            return new CameraSetting(key, value, Array.Empty<uint>(), false);
        }
        CanonErrors.Check(descriptionError, "Không đọc được các giá trị camera cho phép");
        // Count is clamped to 0..128 before taking values, so a negative count yields none.
        // Entries equal to 0xFFFFFFFF and duplicates are dropped, and the setting is writable only
        // if any value remains.
        var values = description.Values.Take(Math.Clamp(description.Count, 0, 128)).Select(value => (uint)value).Where(value => value != 0xFFFFFFFFu).Distinct().ToArray();
        return new CameraSetting(key, value, values, values.Length > 0);
    }

    /// <summary>
    /// Returns shutter, aperture, iso and wb, then kelvin. Kelvin is only read when wb reads as 9;
    /// otherwise a non-writable placeholder is added so the list shape stays the same.
    /// </summary>
    public object Settings()
    {
        EnsureConnected();
        var settings = new[] { "shutter", "aperture", "iso", "wb" }.Select(ReadSetting).ToList();
        var wb = settings.Single(value => value.Key == "wb").Value;
        settings.Add(wb == 9 ? ReadSetting("kelvin") : new CameraSetting("kelvin", null, Array.Empty<uint>(), false));
        return new { model, settings };
    }

    /// <summary>
    /// Rejected while a capture is pending. The value must be in the camera's current allowed list;
    /// writing it is then confirmed by polling for about 600 ms.
    /// </summary>
    public object SetSetting(string key, uint? value)
    {
        if (pendingCapture is not null)
        {
            throw new InvalidOperationException("Camera đang chụp hình. Hãy thử lại sau.");
        }
        if (key == "kelvin" && ReadSettingValue("wb") != 9)
        {
            throw new InvalidOperationException("Chọn cân bằng trắng Chỉnh tay (K) trước khi chỉnh số K.");
        }
        var setting = ReadSetting(key ?? "");
        if (value is null || !setting.Writable || !setting.Values.Contains(value.Value))
        {
            throw new InvalidOperationException("Camera không cho phép giá trị này trong chế độ chụp hiện tại.");
        }
        // When the value already matches, no write is sent and the current settings are returned
        // directly.
        if (setting.Value != value.Value)
        {
            var requestedValue = value.Value;
            CanonErrors.Check(Native.EdsSetPropertyData(camera, SettingProperty(key), 0, 4, ref requestedValue), "Không chỉnh được thông số camera");
            // Polls every 20 ms, pumping events first so the camera can apply the change. It stops
            // early when the read-back matches and throws if 600 ms pass without confirmation.
            var deadline = Environment.TickCount64 + 600;
            do
            {
                PumpEvents();
                if (ReadSettingValue(key) == value.Value)
                {
                    return Settings();
                }
                Thread.Sleep(20);
            }
            while (Environment.TickCount64 < deadline);
            throw new InvalidOperationException("Camera chưa xác nhận thông số mới. Hãy tải lại để kiểm tra.");
        }
        return Settings();
    }

    /// <summary>
    /// Enumerates attached cameras without opening a session. Each child handle and the list itself
    /// are released in finally, even when reading one entry throws.
    /// </summary>
    public object[] List()
    {
        EnsureSdk();
        CanonErrors.Check(Native.EdsGetCameraList(out var cameraList), "Không đọc được danh sách máy Canon");
        try
        {
            CanonErrors.Check(Native.EdsGetChildCount(cameraList, out int count), "Không đọc được số máy Canon");
            var result = new List<object>();
            for (var index = 0; index < count; index++)
            {
                CanonErrors.Check(Native.EdsGetChildAtIndex(cameraList, index, out var item), "Không đọc được máy Canon");
                try
                {
                    CanonErrors.Check(Native.EdsGetDeviceInfo(item, out var info), "Không đọc được thông tin máy Canon");
                    result.Add(new { index, description = info.Description, port = info.PortName });
                }
                finally
                {
                    Native.EdsRelease(item);
                }
            }
            return result.ToArray();
        }
        finally
        {
            Native.EdsRelease(cameraList);
        }
    }

    /// <summary>
    /// Always disconnects any earlier session first, so calling Connect twice is allowed. Any
    /// failure after that also disconnects, leaving the fields in the reset state.
    /// </summary>
    public object Connect(int index)
    {
        Disconnect();
        EnsureSdk();
        try
        {
            var error = Ok;
            // Up to five attempts, 400 ms apart, each re-enumerating the camera. Only
            // DeviceNotFound and DeviceBusy are retried; any other error stops at once and is
            // thrown by the Check below.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var item = GetCamera(index, out var description);
                error = Native.EdsOpenSession(item);
                if (error == Ok)
                {
                    camera = item;
                    model = description;
                    break;
                }
                // The handle is released after a failed open, so each retry starts from a fresh
                // enumeration.
                Native.EdsRelease(item);
                if (error != CanonErrors.DeviceNotFound && error != CanonErrors.DeviceBusy)
                {
                    break;
                }
                Thread.Sleep(400);
            }
            CanonErrors.Check(error, "Không mở được phiên Canon");
            state = SessionState.SessionOpen;
            // Handlers are registered only after the session opens, because they need the camera
            // handle.
            CanonErrors.Check(Native.EdsSetObjectEventHandler(camera, ObjectEventAll, objectHandler, IntPtr.Zero), "Không đăng ký được nhận hình Canon");
            CanonErrors.Check(Native.EdsSetCameraStateEventHandler(camera, StateEventAll, stateHandler, IntPtr.Zero), "Không theo dõi được trạng thái Canon");
            var saveToHost = SaveToHost;
            CanonErrors.Check(Native.EdsSetPropertyData(camera, PropertySaveTo, 0, 4, ref saveToHost), "Máy Canon không cho phép truyền hình về máy tính");
            // Reports host-side capacity as int.MaxValue clusters of 4096 bytes with Reset set, so
            // the camera sees free space when saving to the host.
            var capacity = new Native.Capacity { NumberOfFreeClusters = int.MaxValue, BytesPerSector = 4096, Reset = 1 };
            CanonErrors.Check(Native.EdsSetCapacity(camera, capacity), "Không thiết lập được dung lượng nhận hình Canon");
            captureSupported = true;
            // Connect only succeeds if a first Live View JPEG arrives within 8 seconds; that frame
            // is cached for the first LiveView call.
            EnsureLiveViewReady(TimeSpan.FromSeconds(8));
            return new
            {
                model,
                liveViewSupported,
                captureSupported,
                state = state.ToString(),
                firstFrameBytes = firstLiveViewFrame?.Length ?? 0,
                eventPumpCount,
                evfDownloadAttempts,
            };
        }
        catch
        {
            Disconnect();
            throw;
        }
    }

    /// <summary>
    /// Returns an unreleased camera handle that the caller owns. The list handle is always
    /// released, and the item handle only on failure.
    /// </summary>
    private static IntPtr GetCamera(int index, out string description)
    {
        CanonErrors.Check(Native.EdsGetCameraList(out var cameraList), "Không đọc được danh sách máy Canon");
        try
        {
            CanonErrors.Check(Native.EdsGetChildCount(cameraList, out int count), "Không đọc được số máy Canon");
            if (index < 0 || index >= count)
            {
                throw new InvalidOperationException("Không tìm thấy máy Canon đã chọn.");
            }
            CanonErrors.Check(Native.EdsGetChildAtIndex(cameraList, index, out var item), "Không kết nối được máy Canon");
            try
            {
                CanonErrors.Check(Native.EdsGetDeviceInfo(item, out var info), "Không đọc được thông tin máy Canon");
                description = info.Description;
                return item;
            }
            catch
            {
                Native.EdsRelease(item);
                throw;
            }
        }
        finally
        {
            Native.EdsRelease(cameraList);
        }
    }

    /// <summary>
    /// Retries until the deadline every 50 ms. Each pass pumps events, requests EVF mode 1 and
    /// makes sure the PC bit is set in the output device. It returns after the first successful
    /// frame download.
    /// </summary>
    private void EnsureLiveViewReady(TimeSpan timeout)
    {
        EnsureConnected();
        state = SessionState.EvfStarting;
        var deadline = DateTime.UtcNow + timeout;
        var lastError = CanonErrors.ObjectNotReady;
        while (DateTime.UtcNow < deadline)
        {
            PumpEvents();
            var evfMode = 1u;
            var error = Native.EdsSetPropertyData(camera, PropertyEvfMode, 0, 4, ref evfMode);
            // NotSupported and temporary errors from setting the EVF mode are tolerated; any other
            // error throws at once.
            if (error != Ok && error != CanonErrors.NotSupported && !CanonErrors.IsTemporary(error))
            {
                CanonErrors.Check(error, "Không bật được chế độ Live View Canon");
            }
            error = Native.EdsGetPropertyData(camera, PropertyEvfOutputDevice, 0, 4, out uint currentOutput);
            if (error == Ok)
            {
                // Only the PC bit is added and the other output bits are kept; for example, a
                // current value of 1 becomes 3.
                if ((currentOutput & EvfOutputToPc) == 0)
                {
                    currentOutput |= EvfOutputToPc;
                    error = Native.EdsSetPropertyData(camera, PropertyEvfOutputDevice, 0, 4, ref currentOutput);
                }
                if (error == Ok && TryDownloadLiveViewFrame(out var frame, out lastError))
                {
                    firstLiveViewFrame = frame;
                    liveViewSupported = true;
                    state = SessionState.EvfReady;
                    return;
                }
            }
            else
            {
                lastError = error;
            }
            // Temporary errors such as ObjectNotReady or DeviceBusy keep the loop going; any other
            // failure ends it with an exception.
            if (error != Ok && !CanonErrors.IsTemporary(error))
            {
                CanonErrors.Check(error, "Không chuyển Live View Canon sang máy tính");
            }
            Thread.Sleep(50);
        }
        throw new CanonException(lastError, "Live View Canon chưa sẵn sàng sau 8 giây");
    }

    /// <summary>
    /// The cached startup frame is served first without touching the camera. If Live View is not
    /// ready it is restarted, and then frames are tried every 25 ms for up to 750 ms.
    /// </summary>
    public object LiveView()
    {
        EnsureConnected();
        if (firstLiveViewFrame is { } frame)
        {
            firstLiveViewFrame = null;
            return LiveViewResult(frame);
        }
        if (state != SessionState.EvfReady)
        {
            EnsureLiveViewReady(TimeSpan.FromSeconds(8));
        }
        var deadline = DateTime.UtcNow.AddMilliseconds(750);
        var lastError = CanonErrors.ObjectNotReady;
        do
        {
            PumpEvents();
            if (TryDownloadLiveViewFrame(out var downloadedFrame, out lastError))
            {
                return LiveViewResult(downloadedFrame);
            }
            // A non-temporary download error is thrown at once instead of waiting for the
            // deadline.
            if (!CanonErrors.IsTemporary(lastError))
            {
                CanonErrors.Check(lastError, "Không nhận được Live View Canon");
            }
            Thread.Sleep(25);
        }
        while (DateTime.UtcNow < deadline);
        throw new CanonException(lastError, "Quá thời gian chờ JPEG Live View Canon");
    }

    private object LiveViewResult(byte[] frame) => new
    {
        image = "data:image/jpeg;base64," + Convert.ToBase64String(frame),
        bytes = frame.Length,
        state = state.ToString(),
        eventPumpCount,
        evfDownloadAttempts,
    };

    /// <summary>
    /// A download error is returned as false with its code for the caller to judge. Data that does
    /// not start with the JPEG SOI bytes 0xFF 0xD8, or is shorter than 4 bytes, throws instead.
    /// </summary>
    private bool TryDownloadLiveViewFrame(out byte[] frame, out uint error)
    {
        frame = Array.Empty<byte>();
        CanonErrors.Check(Native.EdsCreateMemoryStream(0, out var stream), "Không tạo được bộ đệm Live View");
        IntPtr image = IntPtr.Zero;
        try
        {
            CanonErrors.Check(Native.EdsCreateEvfImageRef(stream, out image), "Không tạo được hình Live View");
            // Counted before the download call, so failed attempts are included in the diagnostic
            // totals.
            evfDownloadAttempts++;
            error = Native.EdsDownloadEvfImage(camera, image);
            if (error != Ok)
            {
                return false;
            }
            frame = ReadStream(stream);
            if (frame.Length < 4 || frame[0] != 0xFF || frame[1] != 0xD8)
            {
                throw new InvalidOperationException("Canon trả về dữ liệu Live View không phải JPEG hợp lệ.");
            }
            return true;
        }
        finally
        {
            // The image ref may be zero if creating it threw; the stream is always released.
            if (image != IntPtr.Zero)
            {
                Native.EdsRelease(image);
            }
            Native.EdsRelease(stream);
        }
    }

    /// <summary>
    /// Skipped when there is no session or after a shutdown event, so EdsGetEvent never runs
    /// against a dead camera.
    /// </summary>
    public void PumpEvents()
    {
        if (camera != IntPtr.Zero && state != SessionState.Disconnected)
        {
            eventPumpCount++;
            Native.EdsGetEvent();
        }
    }

    /// <summary>
    /// Presses the shutter fully and releases it, then pumps events for up to 30 seconds until
    /// OnObjectEvent completes pendingCapture with the JPEG bytes.
    /// </summary>
    public object Capture()
    {
        EnsureConnected();
        if (!captureSupported)
        {
            throw new InvalidOperationException("Máy Canon này không hỗ trợ chụp từ máy tính.");
        }
        PumpEvents();
        EnsureConnected();
        // RunContinuationsAsynchronously keeps TrySetResult inside the native callback from
        // running continuations inline.
        pendingCapture = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            CanonErrors.Check(Native.EdsSendCommand(camera, CameraCommandPressShutterButton, Native.ShutterCompletely), "Máy Canon không chụp được hình");
            CanonErrors.Check(Native.EdsSendCommand(camera, CameraCommandPressShutterButton, Native.ShutterOff), "Không nhả được nút chụp Canon");
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!pendingCapture.Task.IsCompleted)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException();
                }
                var error = Native.EdsGetEvent();
                // A connection-lost code ends the wait only if the task has not already completed
                // during this same pump.
                if (!pendingCapture.Task.IsCompleted && CanonErrors.IsConnectionLost(error))
                {
                    throw new CanonException(error, "Mất kết nối khi nhận hình Canon");
                }
                Thread.Sleep(20);
            }
            var bytes = pendingCapture.Task.GetAwaiter().GetResult();
            return new { image = "data:image/jpeg;base64," + Convert.ToBase64String(bytes) };
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("Quá thời gian chờ nhận hình từ máy Canon.");
        }
        finally
        {
            // Cleared on every exit path so SetSetting and later events no longer see a capture in
            // progress.
            pendingCapture = null;
        }
    }

    /// <summary>
    /// Only handles DirItemRequestTransfer while a capture is pending and not yet completed, and
    /// only for .jpg or .jpeg files. Every other item is released, and transfer requests that were
    /// not downloaded are cancelled in finally.
    /// </summary>
    private uint OnObjectEvent(uint eventId, IntPtr item, IntPtr context)
    {
        if (item == IntPtr.Zero)
        {
            return Ok;
        }
        // The DT variant also counts as a transfer request, so when it is not downloaded here it
        // is cancelled in finally.
        var transferRequested = eventId is ObjectEventDirItemRequestTransfer or ObjectEventDirItemRequestTransferDT;
        var transferSucceeded = false;
        var memory = IntPtr.Zero;
        try
        {
            var pending = pendingCapture;
            if (eventId != ObjectEventDirItemRequestTransfer || pending is null || pending.Task.IsCompleted)
            {
                return Ok;
            }
            CanonErrors.Check(Native.EdsGetDirectoryItemInfo(item, out var info), "Không đọc được hình Canon");
            var extension = Path.GetExtension(info.FileName);
            if (!extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                return Ok;
            }
            CanonErrors.Check(Native.EdsCreateMemoryStream(info.Size, out memory), "Không tạo được bộ đệm nhận hình Canon");
            CanonErrors.Check(Native.EdsDownload(item, info.Size, memory), "Không tải được hình gốc Canon");
            CanonErrors.Check(Native.EdsDownloadComplete(item), "Không hoàn tất được việc tải hình Canon");
            transferSucceeded = true;
            // Set after DownloadComplete succeeds; the bytes are copied out before finally
            // releases the memory stream.
            pending.TrySetResult(ReadStream(memory));
        }
        catch (Exception error)
        {
            // Any failure here is passed to the waiting Capture through its task instead of
            // escaping into native code.
            pendingCapture?.TrySetException(error);
        }
        finally
        {
            if (transferRequested && !transferSucceeded)
            {
                Native.EdsDownloadCancel(item);
            }
            if (memory != IntPtr.Zero)
            {
                Native.EdsRelease(memory);
            }
            Native.EdsRelease(item);
        }
        return Ok;
    }

    /// <summary>
    /// A shutdown marks the session disconnected and fails a pending capture. A will-soon-shut-down
    /// warning is answered by extending the camera's shutdown timer while the session is still
    /// live.
    /// </summary>
    private uint OnStateEvent(uint eventId, uint parameter, IntPtr context)
    {
        if (eventId == StateEventShutDown)
        {
            state = SessionState.Disconnected;
            liveViewSupported = false;
            pendingCapture?.TrySetException(new CanonException(CanonErrors.Disconnected, "Máy Canon đã ngắt kết nối hoặc tắt nguồn"));
        }
        else if (eventId == StateEventWillSoonShutDown && camera != IntPtr.Zero && state != SessionState.Disconnected)
        {
            Native.EdsSendCommand(camera, CameraCommandExtendShutDownTimer, 0);
        }
        return Ok;
    }

    /// <summary>
    /// Copies the whole stream into a managed array; lengths above int.MaxValue throw before any
    /// allocation.
    /// </summary>
    private static byte[] ReadStream(IntPtr stream)
    {
        CanonErrors.Check(Native.EdsGetLength(stream, out ulong length), "Không đọc được kích thước dữ liệu Canon");
        CanonErrors.Check(Native.EdsGetPointer(stream, out var pointer), "Không đọc được dữ liệu Canon");
        if (length > int.MaxValue)
        {
            throw new InvalidOperationException("Hình Canon vượt quá giới hạn bộ nhớ.");
        }
        var bytes = new byte[(int)length];
        Marshal.Copy(pointer, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Safe to call repeatedly. It fails any pending capture and, while a handle exists, pumps
    /// events, clears the EVF output only if Live View was started, then closes and releases the
    /// session. All counters and flags are reset either way.
    /// </summary>
    public object Disconnect()
    {
        pendingCapture?.TrySetException(new InvalidOperationException("Phiên Canon đã kết thúc."));
        pendingCapture = null;
        if (camera != IntPtr.Zero)
        {
            PumpEvents();
            if (liveViewSupported)
            {
                var closeOutput = 0u;
                Native.EdsSetPropertyData(camera, PropertyEvfOutputDevice, 0, 4, ref closeOutput);
            }
            Native.EdsCloseSession(camera);
            Native.EdsRelease(camera);
            camera = IntPtr.Zero;
        }
        model = "";
        liveViewSupported = false;
        captureSupported = false;
        firstLiveViewFrame = null;
        eventPumpCount = 0;
        evfDownloadAttempts = 0;
        state = SessionState.Disconnected;
        return new { disconnected = true };
    }

    /// <summary>
    /// Shared guard for every camera call; a shutdown event makes it throw even while the handle is
    /// still non-zero.
    /// </summary>
    private void EnsureConnected()
    {
        if (camera == IntPtr.Zero || state == SessionState.Disconnected)
        {
            throw new CanonException(CanonErrors.Disconnected, "Máy Canon đã ngắt kết nối");
        }
    }

    /// <summary>
    /// Order matters: the session is closed before the SDK is terminated, and the mutex is released
    /// only if it was acquired before being disposed.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        if (initialized)
        {
            Native.EdsTerminateSDK();
            initialized = false;
        }
        if (ownsMutex)
        {
            processMutex?.ReleaseMutex();
            ownsMutex = false;
        }
        processMutex?.Dispose();
        processMutex = null;
    }

    private sealed record CameraSetting(string Key, uint? Value, uint[] Values, bool Writable);
    /// <summary>
    /// SessionOpen, EvfStarting and EvfReady track Live View startup; Disconnected is also set by
    /// the shutdown callback.
    /// </summary>
    private enum SessionState { Disconnected, SessionOpen, EvfStarting, EvfReady }
}

/// <summary>
/// Raw EDSDK error codes used for retry and message decisions.
/// </summary>
internal static class CanonErrors
{
    public const uint NotSupported = 7;
    public const uint DeviceNotFound = 128;
    public const uint DeviceBusy = 129;
    public const uint Disconnected = 193;
    public const uint ObjectNotReady = 41218;

    /// <summary>
    /// Zero is success; any other code throws CanonException carrying the code and the operation
    /// text.
    /// </summary>
    public static void Check(uint code, string operation)
    {
        if (code != 0)
        {
            throw new CanonException(code, operation);
        }
    }

    /// <summary>
    /// Codes worth retrying in the polling loops of EnsureLiveViewReady and LiveView.
    /// </summary>
    public static bool IsTemporary(uint code) => code is ObjectNotReady or DeviceBusy;

    /// <summary>
    /// Also treats two further raw codes as a lost connection during capture waits.
    /// </summary>
    public static bool IsConnectionLost(uint code) => code is DeviceNotFound or Disconnected or 196u or 8195u;

    /// <summary>
    /// Cases are tried in order, so the specific codes must stay before the general CanonException
    /// case. DeviceNotFound gets its special text only when the operation contains the substring
    /// checked here, which the Connect open-session message does.
    /// </summary>
    public static string UserMessage(Exception error) => error switch
    {
        CanonException canon when canon.Code == DeviceBusy => "Máy Canon đang bị phần mềm khác sử dụng hoặc đang bận. Hãy đóng phần mềm Canon/chụp hình khác rồi thử lại.",
        CanonException canon when canon.Code == Disconnected => "Máy Canon đã ngắt kết nối hoặc tắt nguồn.",
        CanonException canon when canon.Code == DeviceNotFound && canon.Operation.Contains("mở", StringComparison.OrdinalIgnoreCase) => "EDSDK phát hiện máy Canon nhưng không mở được phiên (0x00000080). Hãy kiểm tra chế độ USB Photo import/Remote control và đóng phần mềm đang giữ camera.",
        CanonException canon when canon.Code == NotSupported => "Máy Canon không hỗ trợ chức năng này.",
        CanonException canon => $"{canon.Operation} (EDSDK 0x{canon.Code:X8}).",
        DllNotFoundException => "Không tìm thấy Canon EDSDK 64-bit. Hãy cấu hình WELMETRO_CANON_EDSDK_DIR.",
        _ => error.Message,
    };
}

/// <summary>
/// Message shows the code as eight hex digits; for example, code 129 formats as 0x00000081.
/// </summary>
internal sealed class CanonException(uint code, string operation) : Exception($"{operation} (EDSDK 0x{code:X8}).")
{
    public uint Code { get; } = code;
    public string Operation { get; } = operation;
}
