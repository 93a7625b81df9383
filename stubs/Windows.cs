// Stand-in for MFC, user32, shell32 and GDI+ (a window system and a renderer, not rebuilt):
// a window is an entry of Kernel32.cs's handle table that only keeps its state.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct CObject { }

// +32 hwnd.
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct CWnd { }

[StructLayout(LayoutKind.Sequential, Size = 116)]
internal struct CDialog { }

// +28 main window (CWnd*).
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct CWinApp { }

internal struct CDataExchange { }

internal struct CDumpContext { }

internal struct CArchive { }

// +0 class name, +4 object size.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CRuntimeClass { }

// +0 base map getter, +4 entries of 24 bytes {message, code, id, last id, signature, pfn}.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct AFX_MSGMAP { }

internal struct HWND__ { }

internal struct HICON__ { }

namespace Gdiplus
{
  internal enum Status { Ok = 0, InvalidParameter = 2 }

  // +0 native graphics, +4 last status.
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  internal struct Graphics { }

  // +4 native image.
  [StructLayout(LayoutKind.Sequential, Size = 12)]
  internal struct Image { }

  internal struct GpImage { }
}

internal unsafe partial class Module1
{
  internal sealed class Window
  {
    internal bool Enabled = true;
    internal bool Open = true;
    internal bool AcceptsFiles;
  }

  // CDialog::Create: makes the window and keeps its hwnd at +32.
  internal static int DialogCreate(CDialog* self, ushort nIDTemplate, CWnd* pParentWnd)
  {
    *(int*) ((long) (uint) self + 32L) = Module1.AddHandle(new Window());
    return 1;
  }

  internal static int EnableWindow(int hwnd, int enable)
  {
    Window window = (Window) Module1.GetHandle(hwnd);
    int wasDisabled = window.Enabled ? 0 : 1;
    window.Enabled = enable != 0;
    return wasDisabled;
  }

  // Only WM_CLOSE (16) is handled: the window closes.
  internal static int SendMessageA(int hwnd, uint message, uint wParam, int lParam)
  {
    if (message == 16U && Module1.GetHandle(hwnd) is Window window)
      window.Open = false;
    return 0;
  }

  internal static void DragAcceptFiles(int hwnd, int accept) => ((Window) Module1.GetHandle(hwnd)).AcceptsFiles = accept != 0;

  internal static int MessageBoxA(int hwnd, sbyte* text, sbyte* caption, uint type)
  {
    System.Console.WriteLine(new string(text));
    return 1;
  }

  // CDialog::PreTranslateMessage: as a dialog does, key messages (256 to 264) for its window are
  // answered, and an Escape or Enter key-down closes it.
  internal static int DialogPreTranslateMessage(CDialog* self, tagMSG* pMsg)
  {
    int hwnd = *(int*) ((long) (uint) self + 32L);
    uint message = (uint) *(int*) ((long) (uint) pMsg + 4L);
    if (message < 256U || message > 264U || *(int*) pMsg != hwnd)
      return 0;
    uint key = (uint) *(int*) ((long) (uint) pMsg + 8L);
    if (message == 256U && (key == 27U || key == 13U))
      Module1.SendMessageA(hwnd, 16U, 0U, 0);
    return 1;
  }

  // The base class call after DragAcceptFiles: nothing more to set up here.
  internal static void CallWndBase(CWnd* self)
  {
  }

  // CWinApp's destructor: the app lets go of its main window.
  internal static void DestroyWinApp(CWinApp* self) => *(int*) ((long) (uint) self + 28L) = 0;

  internal static Gdiplus.Status GdipDrawImageRectI(int graphics, Gdiplus.GpImage* image, int x, int y, int width, int height) => graphics == 0 || image == null ? Gdiplus.Status.InvalidParameter : Gdiplus.Status.Ok;

  internal static void GdipFree(void* block) => Module1.delete(block);
}
