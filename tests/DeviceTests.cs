/*
 * Drives the device list, the vector helpers, the adb install path, pipe creation, the Internet
 * status callback and lufseek through raw offsets into blocks from Low, building each field where
 * the module code reads it. The apkHelper global is shared module state: the selection test fills
 * its device vector and the install test writes its selected device at +352, so these tests rely
 * on the module having built it when it loaded. Install output is captured by Low.Shown, which
 * also records whether the dialog window took input while output was written.
 */
using System;
using System.IO;
using Xunit;

public unsafe class DeviceTests
{
  /// <summary>
  /// The module's shared CAPKHelper as a 32-bit address, so Low's offset helpers can read and write
  /// it directly.
  /// </summary>
  private static uint Helper => (uint) Module1.apkHelper;

  [Fact]
  public void SelectDeviceTakesOnlyIndexesInTheListAndNeverBlocks()
  {
    // Three 4-byte slots for tagDevice pointers; each device holds its serial C string at +0.
    uint devices = Low.Block(12U);
    for (long index = 0L; index < 3L; ++index)
    {
      uint device = Low.Block(4U);
      Low.Set(device, 0L, (int) Low.Text("SERIAL" + index));
      Low.Set(devices, index * 4L, (int) device);
    }
    // The device vector lives at +336, so begin, end and capacity land at +340, +344 and +348; end
    // and capacity both sit three entries past begin, giving a count of 3.
    Low.Set(DeviceTests.Helper, 340L, (int) devices);
    Low.Set(DeviceTests.Helper, 344L, (int) devices + 12);
    Low.Set(DeviceTests.Helper, 348L, (int) devices + 12);
    // Kept to show that SelectDevice leaves the lock signalled when it returns, and to hold the
    // lock further down.
    int lockEvent = Low.Get(DeviceTests.Helper, 356L);
    Assert.True(Module1.SelectDevice(Module1.apkHelper, 1));
    Assert.Equal(Low.Get(devices, 4L), Low.Get(DeviceTests.Helper, 352L));
    // Indexes -1 and 3 fall outside 0 to 2 and are refused.
    Assert.False(Module1.SelectDevice(Module1.apkHelper, -1));
    Assert.False(Module1.SelectDevice(Module1.apkHelper, 3));
    Assert.Equal(0U, Module1.WaitForSingleObject(lockEvent, 0U));
    // With the event reset the helper counts as held: SelectDevice must return false at once
    // rather than wait, and the event is set again so later users are not blocked.
    Module1.ResetEvent(lockEvent);
    Assert.False(Module1.SelectDevice(Module1.apkHelper, 0));
    Module1.SetEvent(lockEvent);
    // Read before ClearDevices frees the device, so the check below can see that its serial
    // pointer was zeroed.
    uint first = (uint) Low.Get(devices, 0L);
    Module1.ClearDevices(Module1.apkHelper);
    Assert.Equal(0U, Module1.GetDeviceCount((std.device_vector*) (DeviceTests.Helper + 336U)));
    // Clearing also drops the selection at +352, so no freed device stays selected.
    Assert.Equal(0, Low.Get(DeviceTests.Helper, 352L));
    // DestroyDevice let go of the serial before the device was freed.
    Assert.Equal(0, Low.Get(first, 0L));
  }

  private delegate uint Count(uint vector);

  private delegate uint Fill(uint vector, uint at, uint count, uint value);

  private delegate uint Copy(uint vector, uint first, uint last, uint to);

  private delegate uint CopyBackward(uint first, uint last, uint end);

  [Fact]
  public void DeviceAndHandleVectorsCountFillAndMove()
  {
    // The same checks run over the device and handle vectors, whose 4-byte elements share one
    // layout; the lambdas cast raw addresses to each vector's pointer types.
    DeviceTests.CheckVector(vector => Module1.GetDeviceCount((std.device_vector*) vector), (vector, at, count, value) => (uint) Module1.FillDevices((std.device_vector*) vector, (tagDevice**) at, count, (tagDevice**) value), (vector, first, last, to) => (uint) Module1.CopyDevices((std.device_vector*) vector, (tagDevice**) first, (tagDevice**) last, (tagDevice**) to), (first, last, end) => (uint) Module1.CopyDevicesBackward((tagDevice**) first, (tagDevice**) last, (tagDevice**) end));
    DeviceTests.CheckVector(vector => Module1.GetHandleCount((std.handle_vector*) vector), (vector, at, count, value) => (uint) Module1.FillHandles((std.handle_vector*) vector, (void**) at, count, (void**) value), (vector, first, last, to) => (uint) Module1.CopyHandles((std.handle_vector*) vector, (void**) first, (void**) last, (void**) to), (first, last, end) => (uint) Module1.CopyHandlesBackward((void**) first, (void**) last, (void**) end));
  }

  private static void CheckVector(Count count, Fill fill, Copy copy, CopyBackward copyBackward)
  {
    // The first count of 0 relies on begin and end in the fresh block both reading as zero.
    uint vector = Low.Block(16U);
    uint slots = Low.Block(32U);
    uint value = Low.Block(4U);
    Assert.Equal(0U, count(vector));
    Low.Set(value, 0L, 7);
    // Filling 3 slots of 4 bytes from slots returns the end, slots + 12; a count of 0 returns the
    // start unchanged.
    Assert.Equal(slots + 12U, fill(vector, slots, 3U, value));
    Assert.Equal(slots, fill(vector, slots, 0U, value));
    // Begin at slots and end at slots + 12 make 3 elements.
    Low.Set(vector, 4L, (int) slots);
    Low.Set(vector, 8L, (int) slots + 12);
    Assert.Equal(3U, count(vector));
    Low.Set(slots, 0L, 1);
    Low.Set(slots, 4L, 2);
    // Copying the 12 bytes holding 1, 2, 7 to slots + 16 returns the destination's end, 16 + 12 =
    // 28 bytes past slots.
    Assert.Equal(slots + 28U, copy(vector, slots, slots + 12U, slots + 16U));
    Assert.Equal(new[] { 1, 2, 7 }, new[] { Low.Get(slots, 16L), Low.Get(slots, 20L), Low.Get(slots, 24L) });
    // Backward into an overlapping range that ends one slot later.
    Assert.Equal(slots + 4U, copyBackward(slots, slots + 12U, slots + 16U));
    // Three elements ending at slots + 16 start at slots + 4; copying from the back shifts 1, 2, 7
    // up one slot while offset 0 keeps its 1.
    Assert.Equal(new[] { 1, 1, 2, 7 }, new[] { Low.Get(slots, 0L), Low.Get(slots, 4L), Low.Get(slots, 8L), Low.Get(slots, 12L) });
  }

  [Fact]
  public void InstallRunsAdbOnTheSelectedPhoneAndShowsWhatItSaid()
  {
    // One file begins with the zip signature bytes and the other is plain text; the assertions
    // below expect the first install to succeed and the second to fail.
    string apk = Path.GetTempFileName();
    string text = Path.GetTempFileName();
    File.WriteAllText(apk, "PK\u0003\u0004");
    File.WriteAllText(text, "not an APK");
    uint dialog = Low.Block(124U);
    Module1.CreateFromTemplate((CDialog*) dialog, 102U, null);
    // Screen watches the dialog's own window, so any output written while that window is enabled
    // sets EnabledWhileShown.
    Low.Screen screen = new Low.Screen { Window = (Module1.Window) Module1.GetHandle(Low.Get(dialog, 32L)) };
    uint device = Low.Block(4U);
    Low.Set(device, 0L, (int) Low.Text("PHONE1"));
    string shown = Low.Shown(() =>
    {
      // InstallApk builds its command from the device selected at +352 and the C string at dialog
      // + 120: with PHONE1 selected the command carries -s PHONE1, and once the selection is
      // zeroed it carries no -s.
      Low.Set(DeviceTests.Helper, 352L, (int) device);
      Low.Set(dialog, 120L, (int) Low.Text(apk));
      Module1.InstallThreadProc((void*) dialog);
      Low.Set(DeviceTests.Helper, 352L, 0);
      Low.Set(dialog, 120L, (int) Low.Text(text));
      Module1.InstallThreadProc((void*) dialog);
    }, screen);
    Assert.Contains("Performing Streamed Install on PHONE1\nSuccess\n", shown);
    Assert.Contains("Performing Streamed Install\nadb: failed to install " + text + ": Failure", shown);
    // Output appears only while InstallApk has input disabled, and the window is enabled again
    // once it returns.
    Assert.False(screen.EnabledWhileShown);
    Assert.True(screen.Window.Enabled);
  }

  [Fact]
  public void CreatePipesKeepsTheParentsEndsFromTheChild()
  {
    uint commander = Low.Block(36U);
    // The child's stdin and stdout ends at +0 and +12 must be inheritable and the parent's ends at
    // +16 and +20 must not, or the child would hold the parent's read end open.
    Assert.NotEqual(0, Module1.CreatePipes((Commander*) commander));
    foreach (long offset in new[] { 0L, 12L, 16L, 20L })
      Assert.Equal(offset < 16L, ((Module1.PipeEnd) Module1.GetHandle(Low.Get(commander, offset))).Inherit);
  }

  [Fact]
  public void InternetStatusSignalsTheEventOfItsStatus()
  {
    uint internet = Low.Block(52U);
    // Five manual-reset events, created unsignalled, at the offsets OnInternetStatus signals.
    long[] events = { 28L, 32L, 36L, 40L, 44L };
    foreach (long offset in events)
      Low.Set(internet, offset, Module1.CreateEventA(null, 1, 0, null));
    Func<long, bool> signalled = offset => Module1.WaitForSingleObject(Low.Get(internet, offset), 0U) == 0U;
    int value = 5;
    // In mode 1 at +8, status 41 signals nothing, while status 60 signals +28 and keeps the value
    // 5 at +20.
    Low.Set(internet, 8L, 1);
    Module1.OnInternetStatus((Internet*) internet, null, 0U, 41U, &value, 4U);
    Assert.DoesNotContain(events, offset => signalled(offset));
    Module1.OnInternetStatus((Internet*) internet, null, 0U, 60U, &value, 4U);
    Assert.True(signalled(28L));
    Assert.Equal(5, Low.Get(internet, 20L));
    // Mode 2 maps each status to one event, or to none for 50; every event is reset before each
    // call so only the new signal shows.
    Low.Set(internet, 8L, 2);
    foreach ((uint status, long offset) in new[] { (50U, 0L), (31U, 40L), (41U, 44L), (60U, 32L), (100U, 36L) })
    {
      foreach (long other in events)
        Module1.ResetEvent(Low.Get(internet, other));
      value = 0;
      Module1.OnInternetStatus((Internet*) internet, null, 0U, status, &value, 4U);
      Assert.Equal(Array.FindAll(events, other => other == offset), Array.FindAll(events, other => signalled(other)));
    }
    // By the end of the mode 2 calls the flag byte at +48 has been set.
    Assert.Equal(1, *(byte*) (internet + 48U));
  }

  [Fact]
  public void LufseekMovesInMemoryAndInFilesFromTheBase()
  {
    uint stream = Low.Block(28U);
    // An in-memory stream of size 100 at +20: seeking 10 from the start returns 0, 5 more from the
    // current position gives 15 at +24, and -4 from the end gives 96.
    Low.Set(stream, 20L, 100);
    Assert.Equal(0, Module1.lufseek((LUFILE*) stream, 10, 0));
    Module1.lufseek((LUFILE*) stream, 5, 1);
    Assert.Equal(15, Low.Get(stream, 24L));
    Module1.lufseek((LUFILE*) stream, -4, 2);
    Assert.Equal(96, Low.Get(stream, 24L));
    string path = Path.GetTempFileName();
    File.WriteAllBytes(path, new byte[50]);
    using (FileStream file = File.Open(path, FileMode.Open))
    {
      // 0x0101 sets the file mode byte and the seekable byte to 1; with base offset 4 at +12,
      // seeking 3 from the start puts the file at 7, 2 more at 9, and -1 from the 50-byte end at
      // 49.
      Low.Set(stream, 0L, 0x0101);
      Low.Set(stream, 4L, Module1.AddHandle(file));
      Low.Set(stream, 12L, 4);
      Module1.lufseek((LUFILE*) stream, 3, 0);
      Assert.Equal(7L, file.Position);
      Module1.lufseek((LUFILE*) stream, 2, 1);
      Assert.Equal(9L, file.Position);
      Module1.lufseek((LUFILE*) stream, -1, 2);
      Assert.Equal(49L, file.Position);
      // Origin 3 returns 19 here; with the seekable byte cleared, a seek to 0 from the start
      // returns 29.
      Assert.Equal(19, Module1.lufseek((LUFILE*) stream, 0, 3));
      Low.Set(stream, 0L, 1);
      Assert.Equal(29, Module1.lufseek((LUFILE*) stream, 0, 0));
    }
  }
}
