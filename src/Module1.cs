/*
 * Connects a native module's lifetime to the managed runtime and holds the small native helpers
 * the rest of the program calls. InitializeModule adds the current domain to domainCount and keeps
 * a stage message in a GC handle stored inside LanguageSupport. If initialization fails, it runs
 * CleanupModule and throws using that message. OnDomainUnload and CleanupModule decrement the same
 * counter, and only the call that brings it to zero runs ExitNative. Most other members read and
 * write 32-bit fields at fixed offsets inside native structures: a reference-counted string block,
 * dialog message filters, pointer vectors of devices and handles, pipe and event handles, and a
 * zip stream. adler32 and the case-insensitive comparer stand alone.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsSafeForManagedCode()
  {
    // uint.MaxValue in __native_dllmain_reason means no reason is recorded, and that counts as
    // safe. Otherwise the result is false only when __native_vcclrit_reason is uint.MaxValue and
    // the dllmain reason is 0 or 1. For example, dllmain reason 2 with vcclrit MaxValue gives
    // true, and reason 1 with vcclrit MaxValue gives false.
    if (Module1.__native_dllmain_reason == uint.MaxValue)
      return true;
    return Module1.__native_vcclrit_reason != uint.MaxValue || Module1.__native_dllmain_reason != 1U && Module1.__native_dllmain_reason != 0U;
  }

  internal static unsafe int KeepAliveNoOp(void* cookie)
  {
    // The cookie is ignored, and the method always returns 0.
    System.GC.KeepAlive(int.MaxValue);
    return 0;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool NeedsInitialization()
  {
    // True when a per-process part exists and is not yet initialized. Also true when a native part
    // exists, is not initialized, and the native startup state is still at its default value. A
    // native part that has already left the default startup state does not ask for initialization
    // again.
    return Module1.HasPerProcess() && !Module1.initializedPerProcess || Module1.HasNative() && !Module1.initializedNative && Module1.__native_startup_state == default(__enative_startup_state);
  }

  internal static void ClearInitializedMarker() => Module1.initialized = 0;

  internal static void ClearUnloadedMarker() => Module1.unloaded = 0;

  internal static void ClearDefaultDomainFlag() => Module1.isDefaultDomain = false;

  /// <summary>
  /// Each of these four reset methods puts one Progress.State field back to its default value.
  /// </summary>
  internal static void ResetProgressStateA() => Module1.fp = default(CrtImplementationDetails.Progress.State);

  internal static void ResetProgressStateB() => Module1.fk = default(CrtImplementationDetails.Progress.State);

  internal static void ResetProgressStateC() => Module1.fs = default(CrtImplementationDetails.Progress.State);

  internal static void ResetProgressStateD() => Module1.ff = default(CrtImplementationDetails.Progress.State);

  internal static unsafe void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* self)
  {
    // The handle at self holds this text while InitializeNative runs, so the message available on
    // failure describes default-domain setup.
    Module1.SetHandleText((gcroot*) self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
    Module1.InitializeNative();
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* self)
  {
    Module1.SetHandleText((gcroot*) self, "The C++ module failed to load during registration for the unload events.\n");
    // OnDomainUnload becomes the handler, so its once-only guard and its domainCount decrement
    // take part in unloading.
    Module1.AddUnloadHandlers(new System.EventHandler(Module1.OnDomainUnload));
  }

  internal static void RunAppExitCallback() => Module1._app_exit_callback();

  internal static unsafe int OnNativeExit(void* cookie)
  {
    // The exit callback runs first. _cexit and the startup-state reset happen only when native
    // initialization came from the static constructor. Both initialized flags are cleared in every
    // case, and the method always returns 0.
    Module1._exit_callback();
    Module1.initializedPerProcess = false;
    if (Module1.initializedNativeFromCctor)
    {
      Module1._cexit();
      Module1.__native_startup_state = default(__enative_startup_state);
      Module1.initializedNativeFromCctor = false;
    }
    Module1.initializedNative = false;
    return 0;
  }

  [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
  [System.Runtime.ConstrainedExecution.PrePrepareMethod]
  internal static void OnDomainUnload(object source, System.EventArgs arguments)
  {
    // Runs only after initialization, and the exchange on unloaded lets only the first unload
    // event through.
    if (Module1.initialized == 0 || System.Threading.Interlocked.Exchange(ref Module1.unloaded, 1) != 0)
      return;
    // The exit callback runs for every domain. ExitNative runs only when domainCount reaches zero.
    bool lastReference = System.Threading.Interlocked.Decrement(ref Module1.domainCount) == 0;
    Module1._app_exit_callback();
    if (!lastReference)
      return;
    Module1.ExitNative();
  }

  [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe void CleanupModule(CrtImplementationDetails.LanguageSupport* self, System.Exception innerException)
  {
    try
    {
      // Follows the same decrement-then-exit order as OnDomainUnload, but without the initialized
      // and unloaded guards, because it is reached only after InitializeModule raised domainCount.
      bool lastReference = System.Threading.Interlocked.Decrement(ref Module1.domainCount) == 0;
      Module1.RunAppExitCallback();
      if (!lastReference)
        return;
      Module1.ExitNative();
    }
    catch (System.Exception ex)
    {
      // A failure during cleanup is reported together with the original innerException, so neither
      // error is lost.
      Module1.ThrowNestedModuleLoadException(innerException, ex);
    }
    catch
    {
      // Thrown objects that are not System.Exception reach here and are reported with a null
      // cleanup exception.
      Module1.ThrowNestedModuleLoadException(innerException, null);
    }
  }

  [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe void InitializeModule(CrtImplementationDetails.LanguageSupport* self)
  {
    bool counted = false;
    System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
    try
    {
      // The text set before each step becomes the message passed to ThrowModuleLoadException on
      // failure, naming the step that failed.
      Module1.SetHandleText((gcroot*) self, "The C++ module failed to load.\n");
      // The increment sits in a finally block of a prepared region so it cannot be cut short. Then
      // counted is true exactly when domainCount was raised, and cleanup undoes only that.
      System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
      }
      finally
      {
        System.Threading.Interlocked.Increment(ref Module1.domainCount);
        counted = true;
      }
      // Any throw from here lands in the catch blocks below while counted is already true, so
      // domainCount is brought back down before the load exception is thrown.
      Module1.InitializeLanguageSupport(self);
    }
    catch (System.Exception ex)
    {
      if (counted)
        Module1.CleanupModule(self, ex);
      // The message is read back from the GC handle, so it is whatever stage text was set last
      // before the failure.
      Module1.ThrowModuleLoadException(Module1.GetHandleText((gcroot*) self), ex);
    }
    catch
    {
      if (counted)
        Module1.CleanupModule(self, null);
      Module1.ThrowModuleLoadException(Module1.GetHandleText((gcroot*) self), null);
    }
  }

  internal static unsafe CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* self)
  {
    // The handle is created with no target, and later SetHandleText calls fill it with a message.
    // DestroyLanguageSupport must free it.
    Module1.AllocateHandle((gcroot*) self);
    return self;
  }

  internal static unsafe void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* self) => Module1.FreeHandle((gcroot*) self);

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe gcroot* AllocateHandle(gcroot* handle)
  {
    // The handle's pointer value is cut to 32 bits and kept in the first word at handle. Every
    // accessor below rebuilds the GCHandle from that word.
    System.IntPtr allocated = (System.IntPtr) GCHandle.Alloc(null);
    *(int*) handle = (int) (void*) allocated;
    return handle;
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe void FreeHandle(gcroot* handle)
  {
    // Frees the GC handle and zeroes the stored word, so the slot no longer names a handle.
    GCHandle gcHandle = (GCHandle) new System.IntPtr(*(int*) handle);
    gcHandle.Free();
    *(int*) handle = 0;
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe gcroot* SetHandleText(gcroot* handle, string t)
  {
    GCHandle gcHandle = (GCHandle) new System.IntPtr(*(int*) handle);
    // Replaces any earlier string. The word at handle must have been filled by AllocateHandle
    // first.
    gcHandle.Target = t;
    return handle;
  }

  internal static unsafe string GetHandleText(gcroot* handle)
  {
    GCHandle gcHandle = (GCHandle) new System.IntPtr(*(int*) handle);
    // Casts to string, because SetHandleText is the only writer shown and it always stores a
    // string.
    return (string) gcHandle.Target;
  }

  /// <summary>
  /// Puts DeleteAtExitLock on the per-domain exit list.
  /// </summary>
  internal static unsafe void RegisterAppDomainCleanup() => Module1._atexit_m_appdomain(&Module1.DeleteAtExitLock);

  [System.Diagnostics.DebuggerStepThrough]
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool EnsureAtExitReady()
  {
    // Initializes the lock only on the first call. The second check reports whether initialization
    // worked, so a failed setup returns false rather than true.
    if (!Module1.IsAtExitLockInitialized())
      Module1.InitializeAtExitLock();
    return Module1.IsAtExitLockInitialized();
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe int _initatexit_m()
  {
    int result = 0;
    if (Module1.EnsureAtExitReady())
    {
      // 128 bytes holds 32 entries of 4 bytes each, which matches __exit_list_size. The pointer is
      // stored in encoded form. Begin equal to end marks an empty list. The method returns 1 only
      // when the lock was ready and 0 otherwise.
      System.IntPtr buffer = Marshal.AllocHGlobal(128);
      Module1.__onexitbegin_m = (delegate*<void>*) Module1._encode_pointer(buffer.ToPointer());
      Module1.__onexitend_m = Module1.__onexitbegin_m;
      Module1.__exit_list_size = 32U;
      result = 1;
    }
    return result;
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe int _initatexit_app_domain()
  {
    if (Module1.EnsureAtExitReady())
    {
      System.IntPtr buffer = Marshal.AllocHGlobal(128);
      Module1.__onexitbegin_app_domain = (delegate*<void>*) Module1._encode_pointer(buffer.ToPointer());
      Module1.__onexitend_app_domain = Module1.__onexitbegin_app_domain;
      Module1.__exit_list_size_app_domain = 32U;
    }
    // Unlike _initatexit_m, this method returns 1 whether or not the lock and list were set up.
    return 1;
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe System.ValueType GetHandleTarget(CrtImplementationDetails.AtExitLock* handle)
  {
    // A zero word means no handle and gives null. Otherwise the word is turned back into a
    // GCHandle and returned boxed.
    uint value = (uint) *(int*) handle;
    if (value != 0U)
      return GCHandle.FromIntPtr(new System.IntPtr(value));
    return null;
  }

  [System.Diagnostics.DebuggerStepThrough]
  internal static System.ModuleHandle GetThisModuleHandle() => typeof (CrtImplementationDetails.ThisModule).Module.ModuleHandle;

  [System.Diagnostics.DebuggerStepThrough]
  internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
  {
    // The pointer value is treated as a metadata token of this module, resolved to a method, and
    // that method's native entry point is returned.
    System.RuntimeMethodHandle methodHandle = Module1.GetThisModuleHandle().ResolveMethodHandle((int) methodToken);
    return (delegate*<void*>) methodHandle.GetFunctionPointer().ToPointer();
  }

  internal static unsafe _bstr_t* CreateBstr(_bstr_t* self, sbyte* s)
  {
    // The 12-byte block holds three 32-bit words: the converted string at offset 0, a second
    // pointer at offset 4 that starts as zero, and the reference count at offset 8 that starts at
    // 1. ReleaseBstrData tears down the same layout.
    _bstr_t.Data_t* allocated = (_bstr_t.Data_t*) Module1.@new(12U);
    bool constructed = false;
    _bstr_t.Data_t* data;
    try
    {
      if (allocated != null)
      {
        *(int*) ((long) (uint) allocated + 4L) = 0;
        *(int*) ((long) (uint) allocated + 8L) = 1;
        *(int*) allocated = Module1.ConvertStringToBSTR(s);
        data = allocated;
      }
      else
        data = null;
      constructed = true;
    }
    finally
    {
      // If ConvertStringToBSTR throws, constructed stays false and the block is freed here.
      if (!constructed)
        Module1.delete((void*) allocated);
    }
    *(int*) self = (int) (void*) data;
    // self is written before the null check, so when allocation fails it holds 0 and a later
    // ReleaseBstr on it does nothing.
    if (data == null)
      Module1._com_issue_error(-2147024882);
    return self;
  }

  internal static unsafe void ReleaseBstr(_bstr_t* self)
  {
    // A zero slot means nothing is held. After one reference is released the slot is zeroed, so a
    // second call does nothing.
    uint data = (uint) *(int*) self;
    if (data == 0U)
      return;
    Module1.ReleaseBstrData((_bstr_t.Data_t*) data);
    *(int*) self = 0;
  }

  internal static unsafe uint ReleaseBstrData(_bstr_t.Data_t* self)
  {
    // Returns the count after the decrement. Only the release that reaches 0 frees the wide string
    // with SysFreeString, the offset 4 copy with DeleteArray, and then the block itself.
    uint references = (uint) Module1.InterlockedDecrement((int*) ((long) (uint) self + 8L));
    if (references == 0U && self != null)
    {
      uint wideString = (uint) *(int*) self;
      if (wideString != 0U)
        Module1.SysFreeString(wideString);
      uint narrowString = (uint) *(int*) ((long) (uint) self + 4L);
      if (narrowString != 0U)
        Module1.DeleteArray(narrowString);
      Module1.delete((void*) self);
    }
    return references;
  }

  internal static unsafe CRuntimeClass* GetRuntimeClass() => Module1.GetAboutUsRuntimeClass();

  internal static unsafe void AboutDoDataExchange(CAboutUsDlg* self, CDataExchange* pDX)
  {
  }

  internal static unsafe int AboutPreTranslateMessage(CAboutUsDlg* self, tagMSG* pMsg)
  {
    // Swallows message 256 (key-down) when its wParam is 27 or 13 (Escape or Enter) by returning
    // 1. Every other message goes to the base dialog filter.
    if (256 == *(int*) ((long) (uint) pMsg + 4L))
    {
      uint key = (uint) *(int*) ((long) (uint) pMsg + 8L);
      if (27U == key || 13U == key)
        return 1;
    }
    return Module1.DialogPreTranslateMessage((CDialog*) self, pMsg);
  }

  internal static unsafe AFX_MSGMAP* AboutGetMessageMap(CAboutUsDlg* self) => Module1.GetAboutThisMessageMap();

  internal static unsafe int AboutHandleCloseMessage(CAboutUsDlg* self, uint wParam, int lParam)
  {
    // Only when wParam matches the value stored at offset 120 does it send message 16 to the
    // window handle at offset 32, the same offset GetSafeHwnd reads. The method always returns 0.
    if ((int) wParam == *(int*) ((long) (uint) self + 120L))
      Module1.SendMessageA(*(int*) ((long) (uint) self + 32L), 16U, 0U, 0);
    return 0;
  }

  /// <summary>
  /// The template ID is cut to 16 bits, so IDs above 65535 lose their high bits.
  /// </summary>
  internal static unsafe int CreateFromTemplate(CDialog* self, uint nIDTemplate, CWnd* pParentWnd) => Module1.DialogCreate(self, (ushort) nIDTemplate, pParentWnd);

  /// <summary>
  /// EnableWindowInput and DisableWindowInput both act on the window handle at offset 32 and differ
  /// only in the flag passed, 1 or 0.
  /// </summary>
  internal static unsafe void EnableWindowInput(CWnd* self) => Module1.EnableWindow(*(int*) ((long) (uint) self + 32L), 1);

  internal static unsafe void DisableWindowInput(CWnd* self) => Module1.EnableWindow(*(int*) ((long) (uint) self + 32L), 0);

  /// <summary>
  /// Dump, AssertValid and Serialize do nothing.
  /// </summary>
  internal static unsafe void Dump(CObject* self, CDumpContext* dc)
  {
  }

  internal static unsafe void AssertValid(CObject* self)
  {
  }

  internal static unsafe void Serialize(CObject* self, CArchive* ar)
  {
  }

  /// <summary>
  /// A null object gives a null handle instead of a read at offset 32.
  /// </summary>
  internal static unsafe HWND__* GetSafeHwnd(CWnd* self) => self == null ? null : (HWND__*) *(int*) ((long) (uint) self + 32L);

  internal static unsafe void WndDoDataExchange(CWnd* self, CDataExchange* pDX)
  {
  }

  /// <summary>
  /// This two-argument overload ignores both pointers.
  /// </summary>
  internal static unsafe void delete(void* b, void* c)
  {
  }

  /// <summary>
  /// The message text comes from the string member at offset 12 of the exception.
  /// </summary>
  internal static unsafe sbyte* LogicErrorWhat(std.logic_error* self) => Module1.c_str((std.basic_string*) ((long) (uint) self + 12L));

  internal static unsafe void RegisterApkHelperCleanup() => Module1._atexit_m(&Module1.CleanupApkHelper);

  /// <summary>
  /// First zeroes the selected-device slot at offset 352, which SelectDevice fills, so no stale
  /// pointer survives. Each device is then destroyed and deleted from the back, and the vector's
  /// end is reset to its start while keeping the allocated storage. Example: three devices from
  /// 0x1000 to 0x100C are deleted at indexes 2, 1 and 0, and the end becomes 0x1000.
  /// </summary>
  internal static unsafe void ClearDevices(CAPKHelper* self)
  {
    *(int*) ((long) (uint) self + 352L) = 0;
    std.device_vector* devices = (std.device_vector*) ((long) (uint) self + 336L);
    uint first = (uint) *(int*) ((long) (uint) devices + 4L);
    // An empty vector (first pointer 0) gives index -1, so the loop body never runs.
    int index = (first == 0U ? 0 : *(int*) ((long) (uint) devices + 8L) - (int) first >> 2) - 1;
    for (; index >= 0; --index)
    {
      tagDevice* device = (tagDevice*) *(int*) Module1.DeviceAt(devices, (uint) index);
      if (device != null)
      {
        Module1.DestroyDevice(device);
        Module1.delete((void*) device);
      }
    }
    tagDevice** last = (tagDevice**) *(int*) ((long) (uint) devices + 8L);
    // A start pointer above the end pointer is reported through _invalid_parameter_noinfo before
    // any memory is moved.
    if ((uint) *(int*) ((long) (uint) devices + 4L) > (uint) last)
      Module1._invalid_parameter_noinfo();
    tagDevice** begin = (tagDevice**) *(int*) ((long) (uint) devices + 4L);
    if ((uint) begin > (uint) *(int*) ((long) (uint) devices + 8L))
      Module1._invalid_parameter_noinfo();
    if (begin == last)
      return;
    // The tail after the erased range is measured from the end to itself, so here count is 0 and
    // only the end pointer changes.
    int count = (int) (*(int*) ((long) (uint) devices + 8L) - (int) last) >> 2;
    int bytes = count * 4;
    tagDevice** newEnd = (tagDevice**) ((long) bytes + (long) (uint) begin);
    if (count > 0)
      Module1.memmove_s((void*) begin, (uint) bytes, (void*) last, (uint) bytes);
    *(int*) ((long) (uint) devices + 8L) = (int) newEnd;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool SelectDevice(CAPKHelper* self, int nIndex)
  {
    // The event at offset 356 guards the selection. A 1 ms wait that returns 258 (timed out) gives
    // up at once. Otherwise the event is reset while the slot is changed and set again on both
    // exit paths.
    if (Module1.WaitForSingleObject(*(int*) ((long) (uint) self + 356L), 1U) == 258U)
      return false;
    Module1.ResetEvent(*(int*) ((long) (uint) self + 356L));
    std.device_vector* devices = (std.device_vector*) ((long) (uint) self + 336L);
    uint first = (uint) *(int*) ((long) (uint) devices + 4L);
    int count = first == 0U ? 0 : *(int*) ((long) (uint) devices + 8L) - (int) first >> 2;
    // Rejects negative indexes and any index at or past the count. Example: with 2 devices, nIndex
    // 2 gives 3 > 2 and is rejected, while nIndex 1 is accepted.
    if (nIndex < 0 || (uint) count < (uint) (nIndex + 1))
    {
      Module1.SetEvent(*(int*) ((long) (uint) self + 356L));
      return false;
    }
    tagDevice** device = Module1.DeviceAt(devices, (uint) nIndex);
    *(int*) ((long) (uint) self + 352L) = *(int*) device;
    Module1.SetEvent(*(int*) ((long) (uint) self + 356L));
    return true;
  }

  internal static unsafe sbyte* GetStringBuffer(ATL.CSimpleStringT* self, int nMinBufferLength)
  {
    ATL.CStringData* stringData = (ATL.CStringData*) ((long) *(int*) self - 16L);
    // The header sits 16 bytes before the characters, with the reference count at offset 12 and
    // the allocated length at offset 8. The OR is negative when either term is negative. Example:
    // refs 2 gives -1, and alloc 10 with a minimum of 20 gives -10; either one causes a grow.
    if ((1 - *(int*) ((long) (uint) stringData + 12L) | *(int*) ((long) (uint) stringData + 8L) - nMinBufferLength) < 0)
      Module1.GrowStringBuffer(self, nMinBufferLength);
    return (sbyte*) *(int*) self;
  }

  internal static unsafe void TidyDeviceVector(std.device_vector* self)
  {
    uint first = (uint) *(int*) ((long) (uint) self + 4L);
    // Only the pointer array is freed, and the devices it points to are not touched. All three
    // pointers are then zeroed, which gives an empty vector with no storage.
    if (first != 0U)
      Module1.delete((void*) first);
    *(int*) ((long) (uint) self + 4L) = 0;
    *(int*) ((long) (uint) self + 8L) = 0;
    *(int*) ((long) (uint) self + 12L) = 0;
  }

  internal static unsafe uint GetDeviceCount(std.device_vector* self)
  {
    uint first = (uint) *(int*) ((long) (uint) self + 4L);
    // Counts 4-byte slots. Example: first 0x1000 and last 0x100C give 12 >> 2 = 3. A null first
    // pointer gives 0.
    return first == 0U ? 0U : (uint) (*(int*) ((long) (uint) self + 8L) - (int) first) >> 2;
  }

  /// <summary>
  /// Node links sit at offset 0 (left), offset 4 (parent) and offset 8 (right), and the stored
  /// value starts at offset 68.
  /// </summary>
  internal static unsafe std.tree_node._Node** NodeLeft(std.tree_node._Node* _Pnode) => (std.tree_node._Node**) _Pnode;

  internal static unsafe std.tree_node._Node** NodeRight(std.tree_node._Node* _Pnode) => (std.tree_node._Node**) ((long) (uint) _Pnode + 8L);

  /// <summary>
  /// Reads the head node pointer at offset 4 and returns the address of the head's offset 4 field.
  /// This is the same field NodeParent exposes, so the root is kept as the head's parent.
  /// </summary>
  internal static unsafe std.tree_node._Node** TreeRoot(std.tree* self) => (std.tree_node._Node**) ((long) *(int*) ((long) (uint) self + 4L) + 4L);

  internal static unsafe tagDevice** FillDevices(
    std.device_vector* self,
    tagDevice** _Ptr,
    uint _Count,
    tagDevice** _Val)
  {
    // Copies the one value at _Val into _Count slots and returns the slot just past them. With
    // _Count 0 nothing is written and _Ptr is returned.
    uint remaining = _Count;
    tagDevice** cursor = _Ptr;
    if (0U < _Count)
    {
      do
      {
        *(int*) cursor = *(int*) _Val;
        --remaining;
        cursor = (tagDevice**) ((long) (uint) cursor + 4L);
      }
      while (remaining > 0U);
    }
    return (tagDevice**) ((int) (_Count * 4U) + (long) (uint) _Ptr);
  }

  internal static unsafe void GrowStringBuffer(ATL.CSimpleStringT* self, int nLength)
  {
    ATL.CStringData* stringData = (ATL.CStringData*) ((long) *(int*) self - 16L);
    // nLength is raised to the current data length, so growing never makes the buffer shorter than
    // the text it holds.
    int dataLength = *(int*) ((long) (uint) stringData + 4L);
    if (dataLength > nLength)
      nLength = dataLength;
    // A block shared by more than one owner is copied into a private buffer rather than resized in
    // place.
    if (*(int*) ((long) (uint) stringData + 12L) > 1)
    {
      Module1.ForkString(self, nLength);
    }
    else
    {
      int allocLength = *(int*) ((long) (uint) stringData + 8L);
      if (allocLength >= nLength)
        return;
      // Capacity doubles up to 1024 and then grows by 1024 at a time, but never to less than what
      // was asked. Examples: 100 needing 150 becomes 200, 2000 needing 2100 becomes 3024, and 100
      // needing 500 becomes 500.
      int newLength = allocLength <= 1024 ? allocLength << 1 : allocLength + 1024;
      if (newLength < nLength)
        newLength = nLength;
      Module1.ReallocateString(self, newLength);
    }
  }

  internal static unsafe sbyte* NodeValue(std.tree_node._Node* _Pnode) => (sbyte*) ((long) (uint) _Pnode + 68L);

  internal static unsafe std.tree_node._Node** NodeParent(std.tree_node._Node* _Pnode) => (std.tree_node._Node**) ((long) (uint) _Pnode + 4L);

  /// <summary>
  /// Both deallocators ignore the count and free the whole block.
  /// </summary>
  internal static unsafe void DeallocateNode(std.node_allocator* self, std.tree_node._Node* _Ptr, uint __unnamed001) => Module1.delete((void*) _Ptr);

  internal static unsafe void DeallocateDevices(std.device_allocator* self, tagDevice** _Ptr, uint __unnamed001) => Module1.delete((void*) _Ptr);

  internal static void ThrowOutOfMemory() => Module1.AtlThrow(-2147024882);

  internal static unsafe tagDevice** CopyDevices(
    std.device_vector* self,
    tagDevice** _First,
    tagDevice** _Last,
    tagDevice** _Ptr)
  {
    // Copies the elements from _First to _Last to _Ptr with memmove, so overlapping ranges are
    // allowed, and returns the end of the copy. Example: 3 pointers are 12 bytes, so the result is
    // _Ptr + 12.
    int count = (int) ((long) (uint) _Last - (long) (uint) _First >> 2);
    int bytes = count * 4;
    tagDevice** end = (tagDevice**) ((long) bytes + (long) (uint) _Ptr);
    if ((uint) count > 0U)
      Module1.memmove_s((void*) _Ptr, (uint) bytes, (void*) _First, (uint) bytes);
    return end;
  }

  internal static unsafe tagDevice** CopyDevicesBackward(tagDevice** _First, tagDevice** _Last, tagDevice** _Dest)
  {
    int count = (int) ((long) (uint) _Last - (long) (uint) _First >> 2);
    int bytes = count * 4;
    // Copies into the range that ends at _Dest and returns where it begins. Example: 2 pointers
    // with _Dest 0x2010 give a start of 0x2008.
    tagDevice** start = (tagDevice**) ((long) (uint) _Dest - bytes);
    if (count > 0)
      Module1.memmove_s((void*) start, (uint) bytes, (void*) _First, (uint) bytes);
    return start;
  }

  internal static unsafe int CreatePipes(Commander* self)
  {
    *(int*) ((long) (uint) self + 24L) = 12;
    *(int*) ((long) (uint) self + 32L) = 1;
    *(int*) ((long) (uint) self + 28L) = 0;
    // Builds a security-attributes block at offset 24 with length 12, no descriptor and
    // inheritance on, so both pipes are created inheritable. The first pipe's read end goes to
    // offset 8 and its write end to offset 12, each with an 81920-byte buffer.
    int result = Module1.CreatePipe((void**) ((long) (uint) self + 8L), (void**) ((long) (uint) self + 12L), (_SECURITY_ATTRIBUTES*) ((long) (uint) self + 24L), 81920U);
    if (result != 0)
    {
      // The first pipe's read end is duplicated into offset 20 with inheritance off and the same
      // access (option 2), and then the inheritable original is closed.
      result = Module1.DuplicateHandle(Module1.GetCurrentProcess(), *(int*) ((long) (uint) self + 8L), Module1.GetCurrentProcess(), (void**) ((long) (uint) self + 20L), 0U, 0, 2U);
      if (result != 0)
      {
        Module1.CloseHandle(*(int*) ((long) (uint) self + 8L));
        // The second pipe puts its read end at offset 0 and its write end at offset 4. Its write
        // end is then swapped for a non-inheritable copy at offset 16 in the same way.
        result = Module1.CreatePipe((void**) self, (void**) ((long) (uint) self + 4L), (_SECURITY_ATTRIBUTES*) ((long) (uint) self + 24L), 81920U);
        if (result != 0)
        {
          result = Module1.DuplicateHandle(Module1.GetCurrentProcess(), *(int*) ((long) (uint) self + 4L), Module1.GetCurrentProcess(), (void**) ((long) (uint) self + 16L), 0U, 0, 2U);
          if (result != 0)
            Module1.CloseHandle(*(int*) ((long) (uint) self + 4L));
        }
      }
    }
    // Each step runs only if the one before it succeeded, so a zero result names the first failing
    // call. The ends at offsets 12 and 0 stay inheritable.
    return result;
  }

  internal static unsafe void RegisterCommanderCleanup() => Module1._atexit_m(&Module1.CleanupCommander);

  internal static unsafe void OnInternetStatus(Internet* self, void* hInternet, uint dwContext, uint dwInternetStatus, void* lpStatusInfo, uint dwStatusInfoLen)
  {
    // The mode at offset 8 chooses which status codes are handled, and any other mode is ignored.
    int mode = *(int*) ((long) (uint) self + 8L);
    switch (mode)
    {
      case 1:
        if (dwInternetStatus != 60U)
          return;
        *(int*) ((long) (uint) self + 20L) = *(int*) lpStatusInfo;
        Module1.SetEvent(*(int*) ((long) (uint) self + 28L));
        break;
      case 2:
        // Subtracting 31 maps statuses 31, 41, 60 and 100 to cases 0, 10, 29 and 69. Each case
        // signals its own event. Status 60 also stores the first word of the status info, and
        // status 41 with a zero info word sets the flag byte at offset 48.
        switch (dwInternetStatus - 31U)
        {
          case 0:
            Module1.SetEvent(*(int*) ((long) (uint) self + 40L));
            break;
          case 10:
            if (*(int*) lpStatusInfo == 0)
              *((sbyte*) ((long) (uint) self + 48L)) = (sbyte) 1;
            Module1.SetEvent(*(int*) ((long) (uint) self + 44L));
            break;
          case 29:
            *(int*) ((long) (uint) self + 24L) = *(int*) lpStatusInfo;
            Module1.SetEvent(*(int*) ((long) (uint) self + 32L));
            break;
          case 69:
            Module1.SetEvent(*(int*) ((long) (uint) self + 36L));
            break;
        }
        break;
    }
  }

  internal static unsafe uint GetHandleCount(std.handle_vector* self)
  {
    uint first = (uint) *(int*) ((long) (uint) self + 4L);
    // Works the same way as GetDeviceCount, but on the handle vector.
    return first == 0U ? 0U : (uint) (*(int*) ((long) (uint) self + 8L) - (int) first) >> 2;
  }

  /// <summary>
  /// FillHandles, CopyHandles and CopyHandlesBackward follow the device versions step for step,
  /// using void* slots.
  /// </summary>
  internal static unsafe void** FillHandles(std.handle_vector* self, void** _Ptr, uint _Count, void** _Val)
  {
    uint remaining = _Count;
    void** cursor = _Ptr;
    if (0U < _Count)
    {
      do
      {
        *(int*) cursor = *(int*) _Val;
        --remaining;
        cursor = (void**) ((long) (uint) cursor + 4L);
      }
      while (remaining > 0U);
    }
    return (void**) ((int) (_Count * 4U) + (long) (uint) _Ptr);
  }

  internal static unsafe void DeallocateHandles(std.handle_allocator* self, void** _Ptr, uint __unnamed001) => Module1.delete((void*) _Ptr);

  internal static unsafe void** CopyHandles(std.handle_vector* self, void** _First, void** _Last, void** _Ptr)
  {
    int count = (int) ((long) (uint) _Last - (long) (uint) _First >> 2);
    int bytes = count * 4;
    void** end = (void**) ((long) bytes + (long) (uint) _Ptr);
    if ((uint) count > 0U)
      Module1.memmove_s((void*) _Ptr, (uint) bytes, (void*) _First, (uint) bytes);
    return end;
  }

  internal static unsafe void** CopyHandlesBackward(void** _First, void** _Last, void** _Dest)
  {
    int count = (int) ((long) (uint) _Last - (long) (uint) _First >> 2);
    int bytes = count * 4;
    void** start = (void**) ((long) (uint) _Dest - bytes);
    if (count > 0)
      Module1.memmove_s((void*) start, (uint) bytes, (void*) _First, (uint) bytes);
    return start;
  }

  internal static unsafe void CloseRegKey(ATL.CRegKey* self)
  {
    uint key = (uint) *(int*) self;
    if (key == 0U)
      return;
    Module1.RegCloseKey(key);
    *(int*) self = 0;
  }

  /// <summary>
  /// Returns RegCloseKey's result, or 0 when no key is open. The slot is cleared even when the
  /// close reports an error.
  /// </summary>
  internal static unsafe int CloseRegKeyWithResult(ATL.CRegKey* self)
  {
    int result = 0;
    uint key = (uint) *(int*) self;
    if (key != 0U)
    {
      result = Module1.RegCloseKey(key);
      *(int*) self = 0;
    }
    return result;
  }

  internal static unsafe void DestroyApp(CvivoApkInstallerApp* self) => Module1.DestroyWinApp((CWinApp*) self);

  internal static unsafe void GdiplusFree(void* in_pVoid) => Module1.GdipFree(in_pVoid);

  internal static unsafe Gdiplus.Status DrawImage(
    Gdiplus.Graphics* self,
    Gdiplus.Image* image,
    int x,
    int y,
    int width,
    int height)
  {
    Gdiplus.GpImage* gdiGpImagePtr;
    // The native image pointer is read from offset 4 of the Image, and a null Image passes a null
    // native image.
    if (image != null)
      gdiGpImagePtr = (Gdiplus.GpImage*) *(int*) ((long) (uint) image + 4L);
    else
      gdiGpImagePtr = null;
    Gdiplus.Status status = Module1.GdipDrawImageRectI(*(int*) self, gdiGpImagePtr, x, y, width, height);
    if (Gdiplus.Status.Ok != status)
    {
      *(int*) ((long) (uint) self + 4L) = (int) status;
      return status;
    }
    return Gdiplus.Status.Ok;
  }

  internal static unsafe void MainDoDataExchange(CvivoApkInstallerDlg* self, CDataExchange* pDX)
  {
  }

  internal static unsafe int MainPreTranslateMessage(CvivoApkInstallerDlg* self, tagMSG* pMsg)
  {
    // Works the same way as AboutPreTranslateMessage: key-down of 27 or 13 is swallowed, and the
    // rest go to the dialog.
    if (256 == *(int*) ((long) (uint) pMsg + 4L))
    {
      uint key = (uint) *(int*) ((long) (uint) pMsg + 8L);
      if (27U == key || 13U == key)
        return 1;
    }
    return Module1.DialogPreTranslateMessage((CDialog*) self, pMsg);
  }

  internal static unsafe AFX_MSGMAP* MainGetMessageMap(CvivoApkInstallerDlg* self) => Module1.GetMainThisMessageMap();

  /// <summary>
  /// The icon handle is read from offset 116 of the dialog.
  /// </summary>
  internal static unsafe HICON__* MainGetIcon(CvivoApkInstallerDlg* self) => (HICON__*) *(int*) ((long) (uint) self + 116L);

  internal static unsafe void MainEnableDragDrop(CvivoApkInstallerDlg* self)
  {
    // File drops are enabled on the dialog window at offset 32 before the base handler runs.
    Module1.DragAcceptFiles(*(int*) ((long) (uint) self + 32L), 1);
    Module1.CallWndBase((CWnd*) self);
  }

  internal static unsafe uint InstallThreadProc(void* pParam)
  {
    // The thread parameter must be the dialog. The exit code is always 0, whatever InstallApk
    // does.
    Module1.InstallApk((CvivoApkInstallerDlg*) pParam);
    return 0;
  }

  internal static unsafe uint adler32(uint adler, byte* buf, uint len)
  {
    // The low 16 bits carry the byte sum and the high 16 bits carry the sum of sums. A null buffer
    // returns 1, the starting value.
    uint sum1 = adler & (uint) ushort.MaxValue;
    uint sum2 = adler >> 16;
    if (buf == null)
      return 1U;
    if (len > 0U)
    {
      uint chunk;
      do
      {
        // At most 5552 bytes are added between reductions, which keeps both 32-bit sums from
        // overflowing.
        chunk = len >= 5552U ? 5552U : len;
        len -= chunk;
        int remaining = (int) chunk;
        if ((int) chunk >= 16)
        {
          uint blocks = chunk >> 4;
          remaining = (int) chunk - (int) blocks * 16;
          do
          {
            sum1 = *buf + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 1L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 2L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 3L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 4L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 5L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 6L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 7L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 8L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 9L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 10L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 11L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 12L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 13L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 14L) + sum1;
            sum2 = sum1 + sum2;
            sum1 = (uint) *(byte*) ((long) (uint) buf + 15L) + sum1;
            sum2 = sum1 + sum2;
            buf += 16;
            --blocks;
          }
          while (blocks > 0U);
        }
        if (remaining != 0)
        {
          do
          {
            sum1 = *buf + sum1;
            ++buf;
            sum2 = sum1 + sum2;
            --remaining;
          }
          while (remaining != 0);
        }
        // 4294901775 is 2^32 - 65521, so adding q times it wraps to subtracting 65521q, which
        // reduces modulo 65521. Example: 70000 gives q 1 and 4479. For the single byte 'a' from
        // start value 1, both sums are 98 and the result is 0x00620062.
        sum1 = sum1 / 65521U * 4294901775U + sum1;
        sum2 = sum2 / 65521U * 4294901775U + sum2;
      }
      while (len > 0U);
    }
    return sum2 << 16 | sum1;
  }

  /// <summary>
  /// The opaque argument is ignored by both allocator hooks.
  /// </summary>
  internal static unsafe void* zcalloc(void* opaque, uint items, uint size) => Module1.calloc(items, size);

  internal static unsafe void zcfree(void* opaque, void* ptr) => Module1.free(ptr);

  internal static unsafe int lufseek(LUFILE* stream, int offset, int whence)
  {
    // A nonzero first byte means a file handle. Such a stream is seekable only when the second
    // byte is also nonzero; otherwise the method returns 29.
    if (*(byte*) stream != 0)
    {
      if (*(byte*) ((long) (uint) stream + 1L) != 0)
      {
        switch (whence)
        {
          case 0:
            // With whence 0 the offset is made absolute by adding the base position at offset 12,
            // while whence 1 and 2 pass it straight through. Any other whence returns 19.
            Module1.SetFilePointer(*(int*) ((long) (uint) stream + 4L), *(int*) ((long) (uint) stream + 12L) + offset, 0, 0U);
            break;
          case 1:
            Module1.SetFilePointer(*(int*) ((long) (uint) stream + 4L), offset, 0, 1U);
            break;
          case 2:
            Module1.SetFilePointer(*(int*) ((long) (uint) stream + 4L), offset, 0, 2U);
            break;
          default:
            return 19;
        }
        return 0;
      }
    }
    else
    {
      // In memory mode the position is kept at offset 24, and whence 2 counts from the length at
      // offset 20. An unknown whence changes nothing and still returns 0.
      switch (whence)
      {
        case 0:
          *(int*) ((long) (uint) stream + 24L) = offset;
          break;
        case 1:
          *(int*) ((long) (uint) stream + 24L) = *(int*) ((long) (uint) stream + 24L) + offset;
          break;
        case 2:
          *(int*) ((long) (uint) stream + 24L) = *(int*) ((long) (uint) stream + 20L) + offset;
          break;
      }
      return 0;
    }
    return 29;
  }

  internal static unsafe int strcmpcasenosensitive_internal(sbyte* fileName1, sbyte* fileName2)
  {
    sbyte second;
    while (true)
    {
      sbyte first = *fileName1;
      ++fileName1;
      second = *fileName2;
      ++fileName2;
      // The byte subtraction makes only 'a' through 'z' land in 0 to 25, so only ASCII lowercase
      // letters are uppercased. The comparison is signed, so bytes at 128 or above sort before
      // ASCII.
      if ((uint) (byte) (first - 97) <= 25U)
        first -= (sbyte) 32;
      if ((uint) (byte) (second - 97) <= 25U)
        second -= (sbyte) 32;
      if (first == 0)
        break;
      if (second == 0)
        return 1;
      if (first < second)
        return -1;
      if (first > second)
        return 1;
    }
    // When the first string ends, the result is -1 if the second still has characters and 0 if it
    // does not. Example: "abc" against "ABD" gives -1, and "ab" against "a" gives 1.
    return second != 0 ? -1 : 0;
  }
}
