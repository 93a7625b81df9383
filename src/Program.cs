using System.Reflection;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
  internal static uint __native_dllmain_reason = uint.MaxValue;
  internal static uint __native_vcclrit_reason = uint.MaxValue;
  internal static __enative_startup_state __native_startup_state;
  internal static bool initializedPerProcess;
  internal static bool initializedNative;
  internal static bool isDefaultDomain;
  internal static bool initializedNativeFromCctor;
  internal static int initialized;
  internal static int unloaded;
  internal static int domainCount;
  internal static CrtImplementationDetails.Progress.State fp;
  internal static CrtImplementationDetails.Progress.State fk;
  internal static CrtImplementationDetails.Progress.State fs;
  internal static CrtImplementationDetails.Progress.State ff;
  // The at-exit lists are kept as void*: Mono aborts on fields typed delegate*<void>*.
  internal static void* __onexitbegin_m;
  internal static void* __onexitend_m;
  internal static uint __exit_list_size;
  internal static void* __onexitbegin_app_domain;
  internal static void* __onexitend_app_domain;
  internal static uint __exit_list_size_app_domain;
  internal static CAPKHelper* apkHelper;
  internal static Commander* commander;
  private static CRuntimeClass* aboutRuntimeClass;
  private static AFX_MSGMAP* aboutMessageMap;
  private static AFX_MSGMAP* mainMessageMap;

  // The module constructor: loads the module through a LanguageSupport block.
  static Module1()
  {
    CrtImplementationDetails.LanguageSupport languageSupport;
    Module1.ConstructLanguageSupport(&languageSupport);
    try
    {
      Module1.InitializeModule(&languageSupport);
    }
    finally
    {
      Module1.DestroyLanguageSupport(&languageSupport);
    }
  }

  // WinMain and InitInstance: installs each APK named on the command line as if it were dropped on
  // the main dialog.
  internal static int Main(string[] args)
  {
    if (args.Length == 0)
    {
      System.Console.Error.WriteLine("usage: Program.exe APK [APK ...]");
      return 1;
    }
    CvivoApkInstallerApp* app = (CvivoApkInstallerApp*) Module1.@new((uint) sizeof (CvivoApkInstallerApp));
    CvivoApkInstallerDlg* dialog = (CvivoApkInstallerDlg*) Module1.@new((uint) sizeof (CvivoApkInstallerDlg));
    // The path starts as an empty CString with one reference.
    uint empty = (uint) Module1.@new(17U);
    *(int*) ((long) empty + 12L) = 1;
    *(int*) ((long) (uint) dialog + 120L) = (int) empty + 16;
    Module1.CreateFromTemplate((CDialog*) dialog, 102U, null);
    Module1.MainEnableDragDrop(dialog);
    *(int*) ((long) (uint) app + 28L) = (int) dialog;
    foreach (string path in args)
    {
      byte[] bytes = System.Text.Encoding.Default.GetBytes(path + "\0");
      Marshal.Copy(bytes, 0, (System.IntPtr) Module1.GetStringBuffer((ATL.CSimpleStringT*) ((long) (uint) dialog + 120L), bytes.Length), bytes.Length);
      System.Threading.Thread thread = new System.Threading.Thread(() => Module1.InstallThreadProc(dialog));
      thread.Start();
      thread.Join();
    }
    Module1.DestroyApp(app);
    return 0;
  }

  // The module's initializer pass, run by InitializeNative: builds the globals and registers their
  // cleanups.
  internal static void InitializeGlobals()
  {
    Module1.apkHelper = (CAPKHelper*) Module1.@new((uint) sizeof (CAPKHelper));
    // The lock event starts signalled: nobody holds the helper.
    *(int*) ((long) (uint) Module1.apkHelper + 356L) = Module1.CreateEventA(null, 1, 1, null);
    Module1.RegisterApkHelperCleanup();
    Module1.commander = (Commander*) Module1.@new((uint) sizeof (Commander));
    Module1.RegisterCommanderCleanup();
  }

  // The helper's exit cleanup.
  internal static void CleanupApkHelper()
  {
    Module1.ClearDevices(Module1.apkHelper);
    Module1.TidyDeviceVector((std.device_vector*) ((long) (uint) Module1.apkHelper + 336L));
    Module1.CloseHandle(*(int*) ((long) (uint) Module1.apkHelper + 356L));
  }

  // The Commander's exit cleanup: closes the pipe ends still open.
  internal static void CleanupCommander()
  {
    foreach (long offset in new long[] { 0L, 12L, 16L, 20L })
    {
      Module1.CloseHandle(*(int*) ((long) (uint) Module1.commander + offset));
      *(int*) ((long) (uint) Module1.commander + offset) = 0;
    }
  }

  // Frees what the device owns: its serial.
  internal static void DestroyDevice(tagDevice* device)
  {
    Module1.delete((void*) *(int*) device);
    *(int*) device = 0;
  }

  // The install thread: runs adb install on the dialog's APK and shows what it printed.
  internal static void InstallApk(CvivoApkInstallerDlg* self)
  {
    Module1.DisableWindowInput((CWnd*) self);
    Commander* commander = Module1.commander;
    if (Module1.CreatePipes(commander) != 0)
    {
      tagDevice* device = (tagDevice*) *(int*) ((long) (uint) Module1.apkHelper + 352L);
      string command = "adb " + (device == null ? "" : "-s " + new string((sbyte*) *(int*) device) + " ") + "install -r \"" + new string((sbyte*) *(int*) ((long) (uint) self + 120L)) + "\"";
      // STARTUPINFOA (68 bytes: STARTF_USESTDHANDLES at +44, stdin +56, stdout +60, stderr +64),
      // then PROCESS_INFORMATION (hProcess first).
      uint startup = (uint) Module1.@new(84U);
      *(int*) startup = 68;
      *(int*) ((long) startup + 44L) = 256;
      *(int*) ((long) startup + 56L) = *(int*) commander;
      *(int*) ((long) startup + 60L) = *(int*) ((long) (uint) commander + 12L);
      *(int*) ((long) startup + 64L) = *(int*) ((long) (uint) commander + 12L);
      System.IntPtr line = Marshal.StringToHGlobalAnsi(command);
      int created = Module1.CreateProcessA(null, (sbyte*) line, null, null, 1, 0U, null, null, (void*) startup, (void*) (startup + 68U));
      Marshal.FreeHGlobal(line);
      // Only the child may hold its ends now, so the read sees end of file when it exits.
      Module1.CloseHandle(*(int*) commander);
      *(int*) commander = 0;
      Module1.CloseHandle(*(int*) ((long) (uint) commander + 12L));
      *(int*) ((long) (uint) commander + 12L) = 0;
      if (created != 0)
      {
        System.IO.MemoryStream output = new System.IO.MemoryStream();
        byte* buffer = (byte*) Module1.@new(4096U);
        uint read;
        while (Module1.ReadFile(*(int*) ((long) (uint) commander + 20L), buffer, 4096U, &read, null) != 0 && read != 0U)
          new System.IO.UnmanagedMemoryStream(buffer, read).CopyTo(output);
        Module1.delete(buffer);
        Module1.WaitForSingleObject(*(int*) ((long) startup + 68L), uint.MaxValue);
        Module1.CloseHandle(*(int*) ((long) startup + 68L));
        output.WriteByte(0);
        fixed (byte* text = output.ToArray())
          Module1.MessageBoxA(*(int*) ((long) (uint) self + 32L), (sbyte*) text, null, 0U);
      }
      Module1.delete((void*) startup);
      Module1.CleanupCommander();
    }
    Module1.EnableWindowInput((CWnd*) self);
  }

  // CAboutUsDlg's CRuntimeClass: the class name and the object size.
  internal static CRuntimeClass* GetAboutUsRuntimeClass()
  {
    if (Module1.aboutRuntimeClass == null)
    {
      byte[] name = System.Text.Encoding.ASCII.GetBytes("CAboutUsDlg\0");
      uint block = (uint) Module1.@new(8U + (uint) name.Length);
      *(int*) block = (int) block + 8;
      *(int*) ((long) block + 4L) = sizeof (CAboutUsDlg);
      Marshal.Copy(name, 0, (System.IntPtr) (block + 8U), name.Length);
      Module1.aboutRuntimeClass = (CRuntimeClass*) block;
    }
    return Module1.aboutRuntimeClass;
  }

  internal static AFX_MSGMAP* GetAboutThisMessageMap() => Module1.aboutMessageMap != null ? Module1.aboutMessageMap : (Module1.aboutMessageMap = Module1.BuildMessageMap(0x0113U, nameof (Module1.AboutHandleCloseMessage)));

  internal static AFX_MSGMAP* GetMainThisMessageMap() => Module1.mainMessageMap != null ? Module1.mainMessageMap : (Module1.mainMessageMap = Module1.BuildMessageMap(0x0037U, nameof (Module1.MainGetIcon)));

  // One entry and the zero entry that ends the map; no base map. pfn holds the handler's metadata
  // token, for ResolveFunctionPointer.
  private static AFX_MSGMAP* BuildMessageMap(uint message, string handler)
  {
    uint map = (uint) Module1.@new(56U);
    *(int*) ((long) map + 4L) = (int) map + 8;
    *(int*) ((long) map + 8L) = (int) message;
    *(int*) ((long) map + 28L) = typeof (Module1).GetMethod(handler, BindingFlags.Static | BindingFlags.NonPublic).MetadataToken;
    return (AFX_MSGMAP*) map;
  }
}
