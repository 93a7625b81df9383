// Stand-in for the C++/CLI runtime (module load and unload, the at-exit lists) and the CRT
// (a heap below 2 GB, since the code keeps pointers in 32 bits; memmove_s).
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

internal unsafe partial class Module1
{
  // The at-exit lock: a GCHandle kept in a CrtImplementationDetails.AtExitLock slot.
  private static CrtImplementationDetails.AtExitLock* atExitLock;
  private static byte* heapNext;
  private static byte* heapEnd;
  private static readonly Dictionary<uint, Stack<uint>> freeBlocks = new Dictionary<uint, Stack<uint>>();

  [DllImport("libc")]
  private static extern byte* mmap(void* address, ulong length, int protection, int flags, int fd, long offset);

  [DllImport("libc")]
  private static extern int munmap(void* address, ulong length);

  internal static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* self)
  {
    if (!Module1.IsSafeForManagedCode())
      throw new System.InvalidOperationException("Managed code may not run under the loader lock.");
    Module1.ClearInitializedMarker();
    Module1.ClearUnloadedMarker();
    Module1.ClearDefaultDomainFlag();
    Module1.ResetProgressStateA();
    Module1.ResetProgressStateB();
    Module1.ResetProgressStateC();
    Module1.ResetProgressStateD();
    Module1._initatexit_app_domain();
    Module1.RegisterAppDomainCleanup();
    Module1.isDefaultDomain = System.AppDomain.CurrentDomain.IsDefaultAppDomain();
    // Statics are per domain here, so each domain starts its own native part.
    Module1.InitializeDefaultDomain(self);
    Module1.initialized = 1;
    Module1.RegisterUnloadEvents(self);
  }

  // This image has per-process initializers and a native startup of its own.
  internal static bool HasPerProcess() => true;

  internal static bool HasNative() => true;

  internal static void InitializeNative()
  {
    if (!Module1.NeedsInitialization())
      return;
    Module1._initatexit_m();
    Module1.__native_startup_state = __enative_startup_state.__initializing;
    Module1.InitializeGlobals();
    Module1.__native_startup_state = __enative_startup_state.__initialized;
    Module1.initializedPerProcess = Module1.initializedNative = Module1.initializedNativeFromCctor = true;
  }

  internal static void AddUnloadHandlers(System.EventHandler handler)
  {
    System.AppDomain.CurrentDomain.DomainUnload += handler;
    System.AppDomain.CurrentDomain.ProcessExit += handler;
  }

  internal static void ExitNative() => Module1.OnNativeExit(null);

  /// <summary>
  /// The C++/CLI runtime throws its own module load exception type here; this throws a plain
  /// System.Exception.
  /// </summary>
  internal static void ThrowModuleLoadException(string message, System.Exception innerException) => throw new System.Exception(message, innerException);

  internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nested) => throw new System.Exception(nested?.Message ?? "The C++ module failed during cleanup.", innerException);

  internal static int _atexit_m(delegate*<void> function) => Module1.AppendExit(ref Module1.__onexitbegin_m, ref Module1.__onexitend_m, ref Module1.__exit_list_size, function);

  internal static int _atexit_m_appdomain(delegate*<void> function) => Module1.AppendExit(ref Module1.__onexitbegin_app_domain, ref Module1.__onexitend_app_domain, ref Module1.__exit_list_size_app_domain, function);

  private static int AppendExit(ref void* begin, ref void* end, ref uint size, delegate*<void> function)
  {
    lock (((GCHandle) Module1.GetHandleTarget(Module1.atExitLock)).Target)
    {
      // size counts 4-byte slots, as the list was set up; pointers take 8 bytes here.
      long count = (void**) end - (void**) begin;
      if (count * 8L >= size * 4L)
      {
        void* grown = (void*) Marshal.AllocHGlobal((int) (size * 8U));
        System.Buffer.MemoryCopy(begin, grown, size * 8L, count * 8L);
        Marshal.FreeHGlobal((System.IntPtr) begin);
        begin = grown;
        end = (void**) grown + count;
        size *= 2U;
      }
      *(void**) end = function;
      end = (void**) end + 1;
      return 0;
    }
  }

  internal static void _exit_callback() => Module1.RunExitList(ref Module1.__onexitbegin_m, ref Module1.__onexitend_m);

  internal static void _app_exit_callback() => Module1.RunExitList(ref Module1.__onexitbegin_app_domain, ref Module1.__onexitend_app_domain);

  private static void RunExitList(ref void* begin, ref void* end)
  {
    if (begin == null)
      return;
    // The last registered runs first.
    while (end > begin)
    {
      end = (void**) end - 1;
      ((delegate*<void>) *(void**) end)();
    }
    Marshal.FreeHGlobal((System.IntPtr) begin);
    begin = end = null;
  }

  internal static bool IsAtExitLockInitialized() => Module1.atExitLock != null && Module1.GetHandleTarget(Module1.atExitLock) != null;

  internal static void InitializeAtExitLock()
  {
    if (Module1.atExitLock == null)
      Module1.atExitLock = (CrtImplementationDetails.AtExitLock*) Module1.@new((uint) sizeof (CrtImplementationDetails.AtExitLock));
    *(int*) Module1.atExitLock = (int) GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
  }

  internal static void DeleteAtExitLock()
  {
    ((GCHandle) Module1.GetHandleTarget(Module1.atExitLock)).Free();
    *(int*) Module1.atExitLock = 0;
  }

  // No pointer cookie here: encoding leaves the pointer as it is.
  internal static void* _encode_pointer(void* pointer) => pointer;

  /// <summary>
  /// Only flushes standard output, unlike the CRT's _cexit, which also runs the registered at-exit
  /// functions.
  /// </summary>
  internal static void _cexit() => System.Console.Out.Flush();

  internal static void* @new(uint size)
  {
    lock (Module1.freeBlocks)
    {
      // Each block keeps its rounded size in the 8 bytes before it; a freed block serves the next
      // request of that size.
      uint rounded = (size + 7U) & ~7U;
      byte* block;
      if (Module1.freeBlocks.TryGetValue(rounded, out Stack<uint> blocks) && blocks.Count > 0)
      {
        block = (byte*) blocks.Pop();
      }
      else
      {
        if (Module1.heapNext == null)
          Module1.heapEnd = (Module1.heapNext = Module1.MapLowHeap()) + 0x10000000L;
        if (Module1.heapNext + rounded + 8 > Module1.heapEnd)
          throw new System.OutOfMemoryException();
        block = Module1.heapNext + 8;
        *(uint*) Module1.heapNext = rounded;
        Module1.heapNext += rounded + 8U;
      }
      // Zero-fills every block, unlike operator new, which leaves a new block's contents
      // unspecified.
      for (uint offset = 0; offset < rounded; offset += 8U)
        *(long*) (block + offset) = 0L;
      return block;
    }
  }

  private static byte* MapLowHeap()
  {
    // Tries 256 MB steps from 256 MB up: another domain's heap may hold the first.
    for (long hint = 0x10000000L; hint < 0x70000000L; hint += 0x10000000L)
    {
      byte* block = Module1.mmap((void*) hint, 0x10000000UL, 3, 0x22, -1, 0L);
      if (block == (byte*) hint)
        return block;
      Module1.munmap(block, 0x10000000UL);
    }
    throw new System.OutOfMemoryException();
  }

  internal static void delete(void* block)
  {
    if (block == null)
      return;
    lock (Module1.freeBlocks)
    {
      uint rounded = *(uint*) ((byte*) block - 8);
      if (!Module1.freeBlocks.TryGetValue(rounded, out Stack<uint> blocks))
        Module1.freeBlocks[rounded] = blocks = new Stack<uint>();
      blocks.Push((uint) block);
    }
  }

  /// <summary>
  /// count * size is not checked for overflow, unlike the CRT's calloc, which returns null when the
  /// product overflows.
  /// </summary>
  internal static void* calloc(uint count, uint size) => Module1.@new(count * size);

  internal static void free(void* block) => Module1.delete(block);

  internal static int memmove_s(void* destination, uint destinationSize, void* source, uint count)
  {
    if (count == 0U)
      return 0;
    // EINVAL (22) for a null pointer, ERANGE (34) when the destination is too small.
    if (destination == null || source == null)
      return 22;
    if (destinationSize < count)
      return 34;
    // Through a copy, so overlapping ranges move as memmove's do.
    byte[] bytes = new byte[count];
    Marshal.Copy((System.IntPtr) source, bytes, 0, (int) count);
    Marshal.Copy(bytes, 0, (System.IntPtr) destination, (int) count);
    return 0;
  }

  /// <summary>
  /// Throws ArgumentException, unlike the CRT, which calls the invalid parameter handler and by
  /// default ends the process.
  /// </summary>
  internal static void _invalid_parameter_noinfo() => throw new System.ArgumentException("Invalid parameter.");

  internal static int InterlockedDecrement(int* value) => System.Threading.Interlocked.Decrement(ref *value);
}
