/*
 * Declares the P/Invoke surface of the EDSDK native library: property, command and event ID
 * constants, the exported functions, the callback delegate types and the structs they marshal. The
 * file contains no logic. Callers pass these constants and structs to the functions and hold the
 * returned IntPtr handles until they pass them to EdsRelease.
 */
using System.Runtime.InteropServices;

internal static class Native {
  /// <summary>
  /// Property IDs passed as the property argument of EdsSetPropertyData and EdsGetPropertyData.
  /// EvfOutputPc and SaveToHost are values written to those properties.
  /// </summary>
  public const uint PropSaveTo = 0x0000000b;
  public const uint PropEvfOutputDevice = 0x00000500;
  public const uint PropEvfMode = 0x00000501;
  public const uint EvfOutputPc = 2;
  public const uint SaveToHost = 2;
  /// <summary>
  /// Command IDs for EdsSendCommand. ShutterOff and ShutterCompletely below fit its int parameter
  /// for the press-shutter command.
  /// </summary>
  public const uint CommandPressShutter = 4;
  public const uint CommandExtendShutDownTimer = 1;

  /// <summary>
  /// Event IDs for EdsSetObjectEventHandler and EdsSetCameraStateEventHandler. A callback receives
  /// one of these as its eventId argument.
  /// </summary>
  public const uint ObjectEventAll = 0x00000200;
  public const uint ObjectEventDirItemRequestTransfer = 0x00000208;
  public const uint ObjectEventDirItemRequestTransferDT = 0x00000209;
  public const uint StateEventAll = 0x00000300;
  public const uint StateEventShutdown = 0x00000301;
  public const uint StateEventWillSoonShutDown = 0x00000303;

  public const int ShutterOff = 0;
  public const int ShutterCompletely = 3;

  /// <summary>
  /// DllImport resolves EDSDK.dll on the first call into it. Any search directory must therefore be
  /// set with this call before that first call.
  /// </summary>
  [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)] public static extern bool SetDllDirectory(string? path);
  [DllImport("EDSDK.dll")] public static extern uint EdsInitializeSDK();
  [DllImport("EDSDK.dll")] public static extern uint EdsTerminateSDK();
  [DllImport("EDSDK.dll")] public static extern uint EdsRelease(IntPtr value);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetCameraList(out IntPtr list);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetChildCount(IntPtr value, out int count);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetChildAtIndex(IntPtr value, int index, out IntPtr child);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetDeviceInfo(IntPtr camera, out DeviceInfo info);
  [DllImport("EDSDK.dll")] public static extern uint EdsOpenSession(IntPtr camera);
  [DllImport("EDSDK.dll")] public static extern uint EdsCloseSession(IntPtr camera);
  [DllImport("EDSDK.dll")] public static extern uint EdsSetCapacity(IntPtr camera, Capacity capacity);
  /// <summary>
  /// The data argument is a single uint, so size should be 4. A property wider than four bytes
  /// cannot go through this declaration or EdsGetPropertyData.
  /// </summary>
  [DllImport("EDSDK.dll")] public static extern uint EdsSetPropertyData(IntPtr value, uint property, int parameter, int size, ref uint data);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetPropertyData(IntPtr value, uint property, int parameter, int size, out uint data);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetPropertyDesc(IntPtr camera, uint property, out PropertyDesc desc);
  /// <summary>
  /// The native side keeps only a function pointer to the delegate. The caller must keep the
  /// delegate referenced for as long as it is registered, or the garbage collector may free it.
  /// </summary>
  [DllImport("EDSDK.dll")] public static extern uint EdsSetObjectEventHandler(IntPtr camera, uint eventId, ObjectEventHandler handler, IntPtr context);
  [DllImport("EDSDK.dll")] public static extern uint EdsSetCameraStateEventHandler(IntPtr camera, uint eventId, StateEventHandler handler, IntPtr context);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetEvent();
  /// <summary>
  /// Live-view flow: create a memory stream, wrap it in an EVF image ref, download into it, then
  /// read the bytes through EdsGetPointer and EdsGetLength.
  /// </summary>
  [DllImport("EDSDK.dll")] public static extern uint EdsCreateMemoryStream(ulong size, out IntPtr stream);
  [DllImport("EDSDK.dll")] public static extern uint EdsCreateEvfImageRef(IntPtr stream, out IntPtr image);
  [DllImport("EDSDK.dll")] public static extern uint EdsDownloadEvfImage(IntPtr camera, IntPtr image);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetPointer(IntPtr stream, out IntPtr pointer);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetLength(IntPtr stream, out ulong length);
  [DllImport("EDSDK.dll")] public static extern uint EdsSendCommand(IntPtr camera, uint command, int parameter);
  [DllImport("EDSDK.dll")] public static extern uint EdsGetDirectoryItemInfo(IntPtr item, out DirectoryItemInfo info);
  /// <summary>
  /// The size normally comes from DirectoryItemInfo.Size. EdsDownloadComplete or EdsDownloadCancel
  /// then ends the transfer for that item.
  /// </summary>
  [DllImport("EDSDK.dll")] public static extern uint EdsDownload(IntPtr item, ulong size, IntPtr stream);
  [DllImport("EDSDK.dll")] public static extern uint EdsDownloadComplete(IntPtr item);
  [DllImport("EDSDK.dll")] public static extern uint EdsDownloadCancel(IntPtr item);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint ObjectEventHandler(uint eventId, IntPtr item, IntPtr context);
  [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate uint StateEventHandler(uint eventId, uint parameter, IntPtr context);

  /// <summary>
  /// Field order and sizes must match the native structs exactly. ByValTStr and ByValArray marshal
  /// as fixed-length inline buffers, not pointers.
  /// </summary>
  public struct Capacity { public int NumberOfFreeClusters; public int BytesPerSector; public int Reset; }
  public struct DeviceInfo { [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string PortName; [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string Description; public uint DeviceSubType; public uint Reserved; }
  public struct DirectoryItemInfo { public ulong Size; public int IsFolder; public uint GroupId; public uint Option; [MarshalAs(UnmanagedType.ByValTStr, SizeConst=256)] public string FileName; public uint Format; public uint DateTime; }
  public struct PropertyDesc { public int Form; public int Access; public int Count; [MarshalAs(UnmanagedType.ByValArray, SizeConst=128)] public int[] Values; }
}
