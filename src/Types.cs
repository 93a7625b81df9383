using System.Runtime.InteropServices;

// The program's own classes, opaque: the code reaches their members through raw 32-bit offsets.

// +0 serial, a C string the device owns.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct tagDevice { }

// +32 hwnd, +116 icon, +120 the APK path (ATL.CSimpleStringT).
[StructLayout(LayoutKind.Sequential, Size = 124)]
internal struct CvivoApkInstallerDlg { }

// +28 main window (CWnd*).
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct CvivoApkInstallerApp { }

// +32 hwnd, +120 the id of the timer that closes it.
[StructLayout(LayoutKind.Sequential, Size = 124)]
internal struct CAboutUsDlg { }

// +336 device vector (std.device_vector), +352 selected device, +356 lock event.
[StructLayout(LayoutKind.Sequential, Size = 360)]
internal struct CAPKHelper { }

// +0 child's stdin, +12 child's stdout, +16 parent's write end, +20 parent's read end,
// +24 SECURITY_ATTRIBUTES.
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct Commander { }

// +8 mode, +20 and +24 kept values, +28 to +44 events, +48 flag.
[StructLayout(LayoutKind.Sequential, Size = 52)]
internal struct Internet { }

// +0 file mode, +1 seekable, +4 file handle, +12 base offset, +20 memory size, +24 position.
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct LUFILE { }

// +0 hwnd, +4 message, +8 wParam, +12 lParam.
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct tagMSG { }

// A GCHandle kept as a 32-bit value.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct gcroot { }

namespace CrtImplementationDetails
{
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct LanguageSupport { }

  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct AtExitLock { }

  internal struct ThisModule { }

  namespace Progress
  {
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct State { }
  }
}
