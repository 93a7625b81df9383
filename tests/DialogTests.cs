using Xunit;

public unsafe class DialogTests
{
  private static uint Message(int hwnd, int message, int key)
  {
    // tagMSG layout: hwnd at +0, message at +4, and wParam, here the key, at +8.
    uint block = Low.Block(28U);
    Low.Set(block, 0L, hwnd);
    Low.Set(block, 4L, message);
    Low.Set(block, 8L, key);
    return block;
  }

  // The map's one entry, ended by a zero entry; its handler resolved from the token in pfn.
  private static void* Handler(AFX_MSGMAP* map, int message)
  {
    // +4 of the map points at the first 24-byte entry; the next entry's message, 24 bytes on, must
    // be 0 to end the map.
    uint entry = (uint) Low.Get((uint) map, 4L);
    Assert.Equal(message, Low.Get(entry, 0L));
    Assert.Equal(0, Low.Get(entry, 24L));
    return Module1.ResolveFunctionPointer((delegate*<void*>) Low.Get(entry, 20L));
  }

  private static Module1.Window Create(uint dialog)
  {
    // CreateFromTemplate returns 1 and leaves the window's handle at +32, which looks the window
    // up in the handle table.
    Assert.Equal(1, Module1.CreateFromTemplate((CDialog*) dialog, 102U, null));
    return (Module1.Window) Module1.GetHandle(Low.Get(dialog, 32L));
  }

  [Fact]
  public void MainDialogTakesFilesKeepsItsKeysAndGivesItsIcon()
  {
    uint dialog = Low.Block(124U);
    Module1.Window window = DialogTests.Create(dialog);
    int hwnd = Low.Get(dialog, 32L);
    Module1.MainEnableDragDrop((CvivoApkInstallerDlg*) dialog);
    Assert.True(window.AcceptsFiles);
    // Escape (27) and Enter (13) key-downs are answered with 1, yet the main dialog stays open.
    Assert.Equal(1, Module1.MainPreTranslateMessage((CvivoApkInstallerDlg*) dialog, (tagMSG*) DialogTests.Message(hwnd, 256, 27)));
    Assert.Equal(1, Module1.MainPreTranslateMessage((CvivoApkInstallerDlg*) dialog, (tagMSG*) DialogTests.Message(hwnd, 256, 13)));
    Assert.True(window.Open);
    // Other messages get the dialog's own answer.
    Assert.Equal(1, Module1.MainPreTranslateMessage((CvivoApkInstallerDlg*) dialog, (tagMSG*) DialogTests.Message(hwnd, 256, 65)));
    // Message 512 lies outside the key range 256 to 264, so it goes unhandled.
    Assert.Equal(0, Module1.MainPreTranslateMessage((CvivoApkInstallerDlg*) dialog, (tagMSG*) DialogTests.Message(hwnd, 512, 0)));
    // The icon handle sits at +116; the handler for message 0x37 must return it.
    Low.Set(dialog, 116L, 0x1234);
    delegate*<CvivoApkInstallerDlg*, HICON__*> getIcon = (delegate*<CvivoApkInstallerDlg*, HICON__*>) DialogTests.Handler(Module1.MainGetMessageMap((CvivoApkInstallerDlg*) dialog), 0x37);
    Assert.Equal(0x1234L, (long) getIcon((CvivoApkInstallerDlg*) dialog));
    Module1.DisableWindowInput((CWnd*) dialog);
    Assert.False(window.Enabled);
    Module1.EnableWindowInput((CWnd*) dialog);
    Assert.True(window.Enabled);
    Assert.Equal(hwnd, (int) Module1.GetSafeHwnd((CWnd*) dialog));
    // GetSafeHwnd gives a null handle for a null window instead of reading +32.
    Assert.True(Module1.GetSafeHwnd(null) == null);
  }

  [Fact]
  public void AboutDialogClosesOnItsOwnTimerOnly()
  {
    uint runtimeClass = (uint) Module1.GetRuntimeClass();
    // The runtime class holds the class name at +0 and the object size, 124, at +4.
    Assert.Equal("CAboutUsDlg", new string((sbyte*) Low.Get(runtimeClass, 0L)));
    Assert.Equal(124, Low.Get(runtimeClass, 4L));
    uint dialog = Low.Block(124U);
    Module1.Window window = DialogTests.Create(dialog);
    // Escape does not close the About dialog; only its own timer does.
    Assert.Equal(1, Module1.AboutPreTranslateMessage((CAboutUsDlg*) dialog, (tagMSG*) DialogTests.Message(Low.Get(dialog, 32L), 256, 27)));
    Assert.True(window.Open);
    // With timer id 7 at +120, a timer event with id 8 is ignored and one with id 7 closes the
    // window.
    Low.Set(dialog, 120L, 7);
    delegate*<CAboutUsDlg*, uint, int, int> onTimer = (delegate*<CAboutUsDlg*, uint, int, int>) DialogTests.Handler(Module1.AboutGetMessageMap((CAboutUsDlg*) dialog), 0x113);
    onTimer((CAboutUsDlg*) dialog, 8U, 0);
    Assert.True(window.Open);
    onTimer((CAboutUsDlg*) dialog, 7U, 0);
    Assert.False(window.Open);
  }

  [Fact]
  public void AppTeardownLetsGoOfTheMainWindow()
  {
    uint app = Low.Block(32U);
    Low.Set(app, 28L, (int) Low.Block(124U));
    // DestroyApp clears the main window pointer at +28.
    Module1.DestroyApp((CvivoApkInstallerApp*) app);
    Assert.Equal(0, Low.Get(app, 28L));
  }

  [Fact]
  public void DrawImageKeepsOnlyAFailingStatus()
  {
    uint graphics = Low.Block(8U);
    uint image = Low.Block(12U);
    Low.Set(image, 4L, 1);
    // A null native graphics at +0 fails with InvalidParameter, which is stored as 2 in the last
    // status at +4.
    Assert.Equal(Gdiplus.Status.InvalidParameter, Module1.DrawImage((Gdiplus.Graphics*) graphics, (Gdiplus.Image*) image, 0, 0, 8, 8));
    Assert.Equal(2, Low.Get(graphics, 4L));
    Low.Set(graphics, 0L, 1);
    Assert.Equal(Gdiplus.Status.InvalidParameter, Module1.DrawImage((Gdiplus.Graphics*) graphics, null, 0, 0, 8, 8));
    // A status preset to 9 survives a successful draw, since only a failing status overwrites it.
    Low.Set(graphics, 4L, 9);
    Assert.Equal(Gdiplus.Status.Ok, Module1.DrawImage((Gdiplus.Graphics*) graphics, (Gdiplus.Image*) image, 0, 0, 8, 8));
    Assert.Equal(9, Low.Get(graphics, 4L));
    // A freed block serves the next request of its size.
    Module1.GdiplusFree((void*) image);
    Assert.Equal(image, Low.Block(12U));
  }
}
