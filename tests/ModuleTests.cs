using System;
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
    Assert.Equal(1, Module1.fm);
    Assert.True(Module1.fx >= 1);
    Assert.Equal((IntPtr) (delegate*<void>) &Module1.akm, ((IntPtr*) Module1.gh)[0]);
    Assert.Equal((IntPtr) (delegate*<void>) &Module1.aop, ((IntPtr*) Module1.gh)[1]);
    Assert.Equal((IntPtr) (delegate*<void>) &Module1.aio, ((IntPtr*) Module1.__onexitbegin_app_domain)[0]);
  }

  [Fact]
  public void UnloadRunsTheCleanupsOnceAndALaterLoadStartsAgain() => ModuleTests.InNewDomain(() =>
  {
    int lockEvent = *(int*) ((long) (uint) Module1.apkHelper + 356L);
    Module1.CreatePipes(Module1.commander);
    int parentRead = *(int*) ((long) (uint) Module1.commander + 20L);
    Module1.OnDomainUnload(null, EventArgs.Empty);
    Assert.False(Module1.aim());
    Assert.Null(Module1.GetHandle(lockEvent));
    Assert.Null(Module1.GetHandle(parentRead));
    Assert.False(Module1.fu || Module1.fw || Module1.ga);
    Assert.Equal(0, Module1.fx);
    // A second event is let through by nothing: the count stays.
    Module1.OnDomainUnload(null, EventArgs.Empty);
    Assert.Equal(0, Module1.fx);
    g.LanguageSupport* languageSupport = Module1.ConstructLanguageSupport((g.LanguageSupport*) Module1.@new(4U));
    Module1.InitializeModule(languageSupport);
    Module1.DestroyLanguageSupport(languageSupport);
    Assert.True(Module1.fm == 1 && Module1.fu && Module1.aim());
    Assert.Equal(0U, Module1.WaitForSingleObject(*(int*) ((long) (uint) Module1.apkHelper + 356L), 0U));
  });

  [Fact]
  public void AFailingStepUndoesTheCountAndNamesTheStep() => ModuleTests.InNewDomain(() =>
  {
    // A DllMain reason of 1 without a vcclrit reason is not safe for managed code.
    Module1.__native_dllmain_reason = 1U;
    g.LanguageSupport* languageSupport = Module1.ConstructLanguageSupport((g.LanguageSupport*) Module1.@new(4U));
    Exception thrown = Assert.ThrowsAny<Exception>(() => Module1.InitializeModule(languageSupport));
    Module1.DestroyLanguageSupport(languageSupport);
    Assert.Equal("The C++ module failed to load.\n", thrown.Message);
    Assert.IsType<InvalidOperationException>(thrown.InnerException);
    Assert.Equal(1, Module1.fx);
  });
}
