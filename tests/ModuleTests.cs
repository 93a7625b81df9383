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
}
