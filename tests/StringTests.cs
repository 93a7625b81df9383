/*
 * Tests lay out raw structures by hand and check how Module1 helpers read and change them.
 * Low.Block returns a block address, Low.Set and Low.Get write and read integer fields at byte
 * offsets, and Low.Text supplies text pointers.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class StringTests
{
  [Fact]
  public void BstrIsCountedAndFreedWithItsLastReference()
  {
    uint bstr = Low.Block(4U);
    Module1.CreateBstr((_bstr_t*) bstr, (sbyte*) Low.Text("abc"));
    // The wrapper's one word points to shared data, which holds the character pointer at offset 0
    // and the reference count at offset 8.
    uint data = (uint) Low.Get(bstr, 0L);
    Assert.Equal(1, Low.Get(data, 8L));
    Assert.Equal("abc", new string((char*) Low.Get(data, 0L)));
    // With the count at 2, a release must return 1 and leave the text readable.
    Low.Set(data, 8L, 2);
    Assert.Equal(1U, Module1.ReleaseBstrData((_bstr_t.Data_t*) data));
    Assert.Equal("abc", new string((char*) Low.Get(data, 0L)));
    Module1.ReleaseBstr((_bstr_t*) bstr);
    Assert.Equal(0, Low.Get(bstr, 0L));
  }

  /// <summary>
  /// The header is 16 bytes, with length at 4, capacity at 8 and count at 12. The text and one
  /// spare byte follow it. The object points just past the header, so Allocated steps back 16
  /// bytes.
  /// </summary>
  private static ATL.CSimpleStringT* CString(string text, int allocated, int references)
  {
    uint data = Low.Block((uint) (17 + allocated));
    Low.Set(data, 4L, text.Length);
    Low.Set(data, 8L, allocated);
    Low.Set(data, 12L, references);
    Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(text), 0, (IntPtr) (data + 16U), text.Length);
    uint self = Low.Block(4U);
    Low.Set(self, 0L, (int) data + 16);
    return (ATL.CSimpleStringT*) self;
  }

  private static int Allocated(sbyte* text) => Low.Get((uint) text - 16U, 8L);

  [Fact]
  public void GetStringBufferGivesAPrivateBufferThatIsBigEnough()
  {
    ATL.CSimpleStringT* big = StringTests.CString("abc", 10, 1);
    // A capacity of 10 covers 8 and the count is 1, so the same pointer comes back.
    Assert.Equal(*(int*) big, (int) Module1.GetStringBuffer(big, 8));
    sbyte* grown = Module1.GetStringBuffer(StringTests.CString("abc", 600, 1), 700);
    // Asking 700 from 600 doubles the capacity to 1200.
    Assert.Equal(1200, StringTests.Allocated(grown));
    Assert.Equal("abc", new string(grown));
    // From 2000, a request of 2100 adds 1024, giving 3024.
    Assert.Equal(3024, StringTests.Allocated(Module1.GetStringBuffer(StringTests.CString("abc", 2000, 1), 2100)));
    // Doubling 10 gives only 20, so the requested 50 is used.
    Assert.Equal(50, StringTests.Allocated(Module1.GetStringBuffer(StringTests.CString("abc", 10, 1), 50)));
    ATL.CSimpleStringT* shared = StringTests.CString("abc", 10, 2);
    uint old = (uint) *(int*) shared;
    // With a count of 2, the helper must make a copy, and the old data drops to one reference.
    sbyte* copy = Module1.GetStringBuffer(shared, 5);
    Assert.NotEqual(old, (uint) copy);
    Assert.Equal("abc", new string(copy));
    Assert.Equal(1, Low.Get(old - 16U, 12L));
  }

  [Fact]
  public void LogicErrorWhatGivesTheMessage()
  {
    uint error = Low.Block(40U);
    Marshal.Copy(System.Text.Encoding.ASCII.GetBytes("bad index"), 0, (IntPtr) (error + 16U), 9);
    Low.Set(error, 36L, 15);
    Assert.Equal("bad index", new string(Module1.LogicErrorWhat((std.logic_error*) error)));
  }

  [Fact]
  public void RegKeyClosesOnceAndPassesOnTheResult()
  {
    ATL.CRegKey* key = (ATL.CRegKey*) Low.Block(4U);
    *(uint*) key = 0x80000001U;
    Assert.Equal(0, Module1.CloseRegKeyWithResult(key));
    Assert.Equal(0, *(int*) key);
    *(int*) key = 0x1234;
    // Another handle's result, here 6, is passed on, but the handle is still cleared, so a repeat
    // close returns 0.
    Assert.Equal(6, Module1.CloseRegKeyWithResult(key));
    Assert.Equal(0, Module1.CloseRegKeyWithResult(key));
    *(int*) key = 0x1234;
    Module1.CloseRegKey(key);
    Assert.Equal(0, *(int*) key);
  }

  [Fact]
  public void ThrowOutOfMemoryThrowsOutOfMemory() => Assert.Throws<OutOfMemoryException>(() => Module1.ThrowOutOfMemory());

  [Fact]
  public void ZlibHelpersChecksumAndAllocate()
  {
    Assert.Equal(0x11E60398U, Module1.adler32(1U, (byte*) Low.Text("Wikipedia"), 9U));
    Assert.Equal(1U, Module1.adler32(0x12345U, null, 0U));
    // Past one 5552-byte run of the largest bytes, against the definition.
    uint buffer = Low.Block(6000U);
    uint sum1 = 1U;
    uint sum2 = 0U;
    for (uint index = 0U; index < 6000U; ++index)
    {
      *(byte*) (buffer + index) = byte.MaxValue;
      sum1 = (sum1 + byte.MaxValue) % 65521U;
      sum2 = (sum2 + sum1) % 65521U;
    }
    // The second sum fills the high 16 bits and the first sum the low 16 bits.
    Assert.Equal(sum2 << 16 | sum1, Module1.adler32(1U, (byte*) buffer, 6000U));
    long* block = (long*) Module1.zcalloc(null, 5U, 8U);
    *block = -1L;
    Module1.zcfree(null, block);
    // After a free, asking for the same size is expected to return the same block, zeroed.
    Assert.True(block == Module1.zcalloc(null, 5U, 8U) && *block == 0L);
  }

  [Fact]
  public void NamesCompareWithoutCaseAndShorterFirst()
  {
    // Comparison ignores case and returns -1, 0 or 1, and a prefix sorts before the longer name.
    Func<string, string, int> compare = (first, second) => Module1.strcmpcasenosensitive_internal((sbyte*) Low.Text(first), (sbyte*) Low.Text(second));
    Assert.Equal(0, compare("Lib/A.so", "lib/a.SO"));
    Assert.Equal(-1, compare("abc", "ABD"));
    Assert.Equal(1, compare("b", "A"));
    Assert.Equal(-1, compare("ab", "abc"));
    Assert.Equal(1, compare("abc", "ab"));
  }
}
