// Stand-in for comutil and oleaut32 (_bstr_t, BSTR), ATL's CString manager and CRegKey's
// advapi32 call, and the STL pieces the code calls.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct _bstr_t
{
  // +0 BSTR, +4 narrow copy, +8 references.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  internal struct Data_t { }
}

namespace std
{
  // std::string: +4 the text, or a pointer to it from capacity 16 up; +20 length, +24 capacity.
  [StructLayout(LayoutKind.Sequential, Size = 28)]
  internal struct basic_string { }

  // +12 the message (basic_string).
  [StructLayout(LayoutKind.Sequential, Size = 40)]
  internal struct logic_error { }

  // vector<tagDevice*>: +4 begin, +8 end, +12 capacity; handle_vector is vector<void*> alike.
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct device_vector { }

  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct handle_vector { }

  internal struct device_allocator { }

  internal struct node_allocator { }

  internal struct handle_allocator { }

  // A tree: +4 head node.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  internal struct tree { }

  internal struct tree_node
  {
    // +0 left, +4 parent, +8 right, +68 value.
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    internal struct _Node { }
  }
}

namespace ATL
{
  // CString: +0 the text, behind a 16-byte CStringData.
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct CSimpleStringT { }

  // +0 string manager, +4 length, +8 allocated, +12 references.
  [StructLayout(LayoutKind.Sequential, Size = 16)]
  internal struct CStringData { }

  // +0 the key.
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct CRegKey { }
}

internal unsafe partial class Module1
{
  // A BSTR: UTF-16 text on the low heap with its byte length in the 4 bytes before it.
  internal static int ConvertStringToBSTR(sbyte* s)
  {
    string text = new string(s);
    byte* block = (byte*) Module1.@new((uint) (text.Length * 2 + 6));
    *(int*) block = text.Length * 2;
    Marshal.Copy(text.ToCharArray(), 0, (System.IntPtr) (block + 4), text.Length);
    return (int) (block + 4);
  }

  internal static void SysFreeString(uint bstr)
  {
    if (bstr != 0U)
      Module1.delete((void*) (bstr - 4U));
  }

  internal static void DeleteArray(uint block) => Module1.delete((void*) block);

  internal static void AtlThrow(int hr) => throw Marshal.GetExceptionForHR(hr);

  internal static void _com_issue_error(int hr) => Module1.AtlThrow(hr);

  // Copies a shared CString buffer into a private one of nLength characters.
  internal static void ForkString(ATL.CSimpleStringT* self, int nLength) => Module1.ReallocateString(self, nLength);

  // Moves the text into a new private block of nLength characters; the old block loses a reference.
  internal static void ReallocateString(ATL.CSimpleStringT* self, int nLength)
  {
    uint old = (uint) (*(int*) self - 16);
    int length = *(int*) ((long) old + 4L);
    uint data = (uint) Module1.@new((uint) (nLength + 17));
    *(int*) data = *(int*) old;
    *(int*) ((long) data + 4L) = length;
    *(int*) ((long) data + 8L) = nLength;
    *(int*) ((long) data + 12L) = 1;
    Module1.memmove_s((void*) (data + 16U), (uint) nLength + 1U, (void*) (old + 16U), (uint) length + 1U);
    if (Module1.InterlockedDecrement((int*) ((long) old + 12L)) == 0)
      Module1.delete((void*) old);
    *(int*) self = (int) data + 16;
  }

  // Predefined keys (0x80000000 to 0x80000006) close with 0; this stand-in opens no other key, so
  // any other is unknown (6).
  internal static int RegCloseKey(uint key) => key - 0x80000000U <= 6U ? 0 : 6;

  // vector::operator[] with its range check.
  internal static tagDevice** DeviceAt(std.device_vector* self, uint index)
  {
    if (index >= Module1.GetDeviceCount(self))
      Module1._invalid_parameter_noinfo();
    return (tagDevice**) ((long) *(int*) ((long) (uint) self + 4L) + (long) index * 4L);
  }

  internal static sbyte* c_str(std.basic_string* self) => *(int*) ((long) (uint) self + 24L) >= 16 ? (sbyte*) *(int*) ((long) (uint) self + 4L) : (sbyte*) ((long) (uint) self + 4L);
}
