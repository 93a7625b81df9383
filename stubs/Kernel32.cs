// Stand-in for kernel32: one handle table of events, anonymous pipes, processes, files and the
// windows of Windows.cs. CreateProcessA runs the command with System.Diagnostics.Process.
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

// +0 length, +4 security descriptor, +8 inherit flag.
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES { }

internal unsafe partial class Module1
{
  internal static readonly Dictionary<int, object> handles = new Dictionary<int, object>();
  private static int lastHandle;

  internal sealed class Pipe
  {
    internal readonly Queue<byte> Data = new Queue<byte>();
    internal int Writers = 1;

    internal void AddWriters(int count)
    {
      lock (this)
      {
        this.Writers += count;
        Monitor.PulseAll(this);
      }
    }

    internal void Write(byte[] bytes, int count)
    {
      lock (this)
      {
        for (int index = 0; index < count; ++index)
          this.Data.Enqueue(bytes[index]);
        Monitor.PulseAll(this);
      }
    }
  }

  internal sealed class PipeEnd
  {
    internal Pipe Pipe;
    internal bool Write;
    internal bool Inherit;
  }

  internal static int AddHandle(object value)
  {
    lock (Module1.handles)
    {
      Module1.handles[Module1.lastHandle += 4] = value;
      return Module1.lastHandle;
    }
  }

  internal static object GetHandle(int handle)
  {
    lock (Module1.handles)
      return Module1.handles.TryGetValue(handle, out object value) ? value : null;
  }

  /// <summary>
  /// Attributes and name are ignored, so each call makes a new event, unlike Windows, where a name
  /// opens the existing event of that name.
  /// </summary>
  internal static int CreateEventA(void* attributes, int manualReset, int initialState, sbyte* name) => Module1.AddHandle(new EventWaitHandle(initialState != 0, manualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset));

  internal static int SetEvent(int handle) => (Module1.GetHandle(handle) as EventWaitHandle)?.Set() == true ? 1 : 0;

  internal static int ResetEvent(int handle) => (Module1.GetHandle(handle) as EventWaitHandle)?.Reset() == true ? 1 : 0;

  internal static uint WaitForSingleObject(int handle, uint milliseconds)
  {
    // 0 when signalled, 258 on time-out, WAIT_FAILED for a handle that is not open.
    switch (Module1.GetHandle(handle))
    {
      case Process process:
        return process.WaitForExit((int) milliseconds) ? 0U : 258U;
      case WaitHandle wait:
        return wait.WaitOne((int) milliseconds) ? 0U : 258U;
      default:
        return uint.MaxValue;
    }
  }

  /// <summary>
  /// The size is ignored and the queue has no bound, so a write never blocks, unlike a Windows
  /// pipe, whose writer waits while the buffer is full.
  /// </summary>
  internal static int CreatePipe(void** read, void** write, _SECURITY_ATTRIBUTES* attributes, uint size)
  {
    bool inherit = attributes != null && *(int*) ((long) (uint) attributes + 8L) != 0;
    Pipe pipe = new Pipe();
    *(int*) read = Module1.AddHandle(new PipeEnd { Pipe = pipe, Inherit = inherit });
    *(int*) write = Module1.AddHandle(new PipeEnd { Pipe = pipe, Write = true, Inherit = inherit });
    return 1;
  }

  internal static int DuplicateHandle(int sourceProcess, int source, int targetProcess, void** target, uint access, int inherit, uint options)
  {
    // Only pipe ends are duplicated here: any other handle gives 0, and access and options are
    // ignored, unlike Windows.
    if (!(Module1.GetHandle(source) is PipeEnd end))
      return 0;
    if (end.Write)
      end.Pipe.AddWriters(1);
    *(int*) target = Module1.AddHandle(new PipeEnd { Pipe = end.Pipe, Write = end.Write, Inherit = inherit != 0 });
    return 1;
  }

  internal static int CloseHandle(int handle)
  {
    object value;
    lock (Module1.handles)
    {
      if (!Module1.handles.TryGetValue(handle, out value))
        return 0;
      Module1.handles.Remove(handle);
    }
    // A pipe reads end of file once its last write end is closed.
    if (value is PipeEnd end && end.Write)
      end.Pipe.AddWriters(-1);
    (value as System.IDisposable)?.Dispose();
    return 1;
  }

  internal static int GetCurrentProcess() => -1;

  internal static int ReadFile(int handle, void* buffer, uint size, uint* read, void* overlapped)
  {
    *read = 0U;
    if (!(Module1.GetHandle(handle) is PipeEnd end))
      return 0;
    lock (end.Pipe)
    {
      // Waits for bytes while a write end is open; after that 0 bytes and FALSE, as a broken pipe.
      while (end.Pipe.Data.Count == 0 && end.Pipe.Writers > 0)
        Monitor.Wait(end.Pipe);
      while (*read < size && end.Pipe.Data.Count > 0)
        ((byte*) buffer)[(*read)++] = end.Pipe.Data.Dequeue();
    }
    return *read != 0U ? 1 : 0;
  }

  internal static int CreateProcessA(sbyte* application, sbyte* commandLine, void* processAttributes, void* threadAttributes, int inheritHandles, uint flags, void* environment, sbyte* directory, void* startupInfo, void* processInformation)
  {
    string line = new string(commandLine);
    int space = line.IndexOf(' ');
    // The child writes into the pipes of STARTUPINFOA's hStdOutput (+60) and hStdError (+64);
    // its stdin is not fed.
    Pipe output = ((PipeEnd) Module1.GetHandle(*(int*) ((long) (uint) startupInfo + 60L))).Pipe;
    Pipe errors = ((PipeEnd) Module1.GetHandle(*(int*) ((long) (uint) startupInfo + 64L))).Pipe;
    Process process;
    try
    {
      // The program is the text before the first space and the rest is its arguments; application
      // name, flags, environment and directory are ignored.
      process = Process.Start(new ProcessStartInfo(line.Substring(0, space), line.Substring(space + 1)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
    }
    catch (System.ComponentModel.Win32Exception)
    {
      return 0;
    }
    // The child holds its write ends until it exits.
    output.AddWriters(1);
    errors.AddWriters(1);
    new Thread(() =>
    {
      Thread errorPump = new Thread(() => Module1.Pump(process.StandardError.BaseStream, errors));
      errorPump.Start();
      Module1.Pump(process.StandardOutput.BaseStream, output);
      errorPump.Join();
      process.WaitForExit();
      output.AddWriters(-1);
      errors.AddWriters(-1);
    }).Start();
    *(int*) processInformation = Module1.AddHandle(process);
    return 1;
  }

  private static void Pump(System.IO.Stream from, Pipe to)
  {
    byte[] bytes = new byte[4096];
    int count;
    while ((count = from.Read(bytes, 0, bytes.Length)) > 0)
      to.Write(bytes, count);
  }

  internal static int SetFilePointer(int file, int distance, int distanceHigh, uint method) => (int) ((System.IO.Stream) Module1.GetHandle(file)).Seek(distance, (System.IO.SeekOrigin) method);
}
