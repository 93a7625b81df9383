using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
  // Runs a test in a new domain, where the module loads afresh and its unload disturbs no other test.
  internal static void InNewDomain(CrossAppDomainDelegate test)
  {
    AppDomain domain = AppDomain.CreateDomain("test", null, AppDomain.CurrentDomain.SetupInformation);
    try
    {
      domain.DoCallBack(test);
    }
    finally
    {
      AppDomain.Unload(domain);
    }
  }

  [Fact]
  public void LoadingRegistersTheCleanups()
  {
    Assert.Equal(1, Module1.initialized);
    Assert.True(Module1.domainCount >= 1);
    // CleanupApkHelper and CleanupCommander in the process list, DeleteAtExitLock in the domain's:
    // the unload test sees each run.
    Assert.Equal(2L, (IntPtr*) Module1.__onexitend_m - (IntPtr*) Module1.__onexitbegin_m);
    Assert.Equal(1L, (IntPtr*) Module1.__onexitend_app_domain - (IntPtr*) Module1.__onexitbegin_app_domain);
  }

  [Fact]
  public void UnloadRunsTheCleanupsOnceAndALaterLoadStartsAgain() => ModuleTests.InNewDomain(() =>
  {
    int lockEvent = *(int*) ((long) (uint) Module1.apkHelper + 356L);
    Module1.CreatePipes(Module1.commander);
    int parentRead = *(int*) ((long) (uint) Module1.commander + 20L);
    Module1.OnDomainUnload(null, EventArgs.Empty);
    Assert.False(Module1.IsAtExitLockInitialized());
    Assert.Null(Module1.GetHandle(lockEvent));
    Assert.Null(Module1.GetHandle(parentRead));
    Assert.False(Module1.initializedPerProcess || Module1.initializedNative || Module1.initializedNativeFromCctor);
    Assert.Equal(0, Module1.domainCount);
    // A second event is let through by nothing: the count stays.
    Module1.OnDomainUnload(null, EventArgs.Empty);
    Assert.Equal(0, Module1.domainCount);
    CrtImplementationDetails.LanguageSupport* languageSupport = Module1.ConstructLanguageSupport((CrtImplementationDetails.LanguageSupport*) Module1.@new((uint) sizeof (CrtImplementationDetails.LanguageSupport)));
    Module1.InitializeModule(languageSupport);
    Module1.DestroyLanguageSupport(languageSupport);
    Assert.True(Module1.initialized == 1 && Module1.initializedPerProcess && Module1.IsAtExitLockInitialized());
    Assert.Equal(0U, Module1.WaitForSingleObject(*(int*) ((long) (uint) Module1.apkHelper + 356L), 0U));
  });

  [Fact]
  public void AFailingStepUndoesTheCountAndNamesTheStep() => ModuleTests.InNewDomain(() =>
  {
    // A DllMain reason of 1 without a vcclrit reason is not safe for managed code.
    Module1.__native_dllmain_reason = 1U;
    CrtImplementationDetails.LanguageSupport* languageSupport = Module1.ConstructLanguageSupport((CrtImplementationDetails.LanguageSupport*) Module1.@new((uint) sizeof (CrtImplementationDetails.LanguageSupport)));
    Exception thrown = Assert.ThrowsAny<Exception>(() => Module1.InitializeModule(languageSupport));
    Module1.DestroyLanguageSupport(languageSupport);
    Assert.Equal("The C++ module failed to load.\n", thrown.Message);
    Assert.IsType<InvalidOperationException>(thrown.InnerException);
    Assert.Equal(1, Module1.domainCount);
  });

  [Fact]
  public void MainInstallsEachApkItIsGiven()
  {
    string apk = Path.GetTempFileName();
    File.WriteAllText(apk, "PK\u0003\u0004");
    int status = 1;
    Assert.Contains("Success", Low.Shown(() => status = Module1.Main(new[] { apk }), new Low.Screen()));
    Assert.Equal(0, status);
    Assert.Equal(1, Module1.Main(new string[0]));
  }
}

// Blocks on the low heap, where the code's 32-bit pointers reach them.
internal static unsafe class Low
{
  internal static uint Block(uint size) => (uint) Module1.@new(size);

  internal static int Get(uint block, long offset) => *(int*) ((long) block + offset);

  internal static void Set(uint block, long offset, int value) => *(int*) ((long) block + offset) = value;

  internal static uint Text(string text)
  {
    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text + "\0");
    uint block = Low.Block((uint) bytes.Length);
    Marshal.Copy(bytes, 0, (IntPtr) block, bytes.Length);
    return block;
  }

  // Runs with stubs/ first on PATH and returns what was shown; screen.EnabledWhileShown tells
  // whether the window took input while a message was shown.
  internal static string Shown(Action run, Screen screen)
  {
    string path = Environment.GetEnvironmentVariable("PATH");
    TextWriter output = Console.Out;
    Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + path);
    Console.SetOut(screen);
    try
    {
      run();
    }
    finally
    {
      Console.SetOut(output);
      Environment.SetEnvironmentVariable("PATH", path);
    }
    return screen.ToString();
  }

  internal sealed class Screen : StringWriter
  {
    internal Module1.Window Window;
    internal bool EnabledWhileShown;

    public override void WriteLine(string value)
    {
      this.EnabledWhileShown |= this.Window?.Enabled == true;
      base.WriteLine(value);
    }
  }
}
