/*
 * Shows the launcher's icon in the Windows notification area by calling Shell_NotifyIcon directly,
 * with a hidden zero-sized HwndSource window receiving the icon's callback messages. Setting
 * Visible adds or removes the icon. ShowBalloon modifies the icon that is already there. WndProc
 * raises Click on a mouse-up or balloon click, and re-adds the icon when the TaskbarCreated
 * message arrives. Dispose hides the icon, unhooks and disposes the window, and destroys the icon
 * only if it was extracted from the exe.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Serilog;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Иконка в системном трее — Shell_NotifyIcon напрямую через P/Invoke, без
/// WinForms-обёртки. Сообщения значка приходят скрытому окну HwndSource.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    private const int WmLButtonUp = 0x0202;
    private const int WmRButtonUp = 0x0205;
    private const int NinBalloonUserClick = 0x0405; // NIN_BALLOONUSERCLICK = WM_USER + 5
    private const uint NimAdd = 0x00000000;
    private const uint NimModify = 0x00000001;
    private const uint NimDelete = 0x00000002;
    private const uint NifMessage = 0x01;
    private const uint NifIcon = 0x02;
    private const uint NifTip = 0x04;
    private const uint NifInfo = 0x10;
    private const uint NiifInfo = 0x01;

    private readonly HwndSource _window;
    private readonly IntPtr _icon;
    private readonly bool _ownsIcon;
    private readonly string _tip;
    private bool _visible;
    private bool _disposed;

    public event EventHandler? Click;

    /// <summary>
    /// This field initializer runs before the constructor body, so WndProc can compare against this
    /// registered message id from the first message onward.
    /// </summary>
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

    public TrayIcon(string? exePath, string tip)
    {
        // szTip is a 128-char buffer, so 127 characters leave room for the terminating null; a
        // 200-char tip keeps only its first 127.
        _tip = tip.Length > 127 ? tip[..127] : tip;
        _window = new HwndSource(new HwndSourceParameters("VelvaLinTray")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
        });
        _window.AddHook(WndProc);

        // Значок лаунчера из его exe; не вышло — системный значок приложения.
        var small = new IntPtr[1];
        // ExtractIconEx returns how many icons it extracted; passing null for the large array asks
        // for only the small icon.
        if (exePath is not null && ExtractIconEx(exePath, 0, null, small, 1) > 0 && small[0] != IntPtr.Zero)
        {
            _icon = small[0];
            // Only an extracted icon is owned and destroyed in Dispose; the shared icon from
            // LoadIcon is never destroyed.
            _ownsIcon = true;
        }
        else
        {
            _icon = LoadIcon(IntPtr.Zero, new IntPtr(32512)); // IDI_APPLICATION
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            // Returning on an unchanged value means NIM_ADD is never sent twice for the same icon,
            // and a disposed instance is never touched again.
            if (_disposed || value == _visible)
            {
                return;
            }

            _visible = value;
            if (value)
            {
                Add();
            }
            else
            {
                Remove();
            }
        }
    }

    private void Add()
    {
        var data = Data();
        data.uFlags = NifMessage | NifIcon | NifTip;
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = _icon;
        data.szTip = _tip;
        if (!Shell_NotifyIcon(NimAdd, ref data))
        {
            Log.Warning("Трей: значок не добавлен (код {Error})", Marshal.GetLastWin32Error());
        }
        else
        {
            Log.Debug("Трей: значок добавлен");
        }
    }

    /// <summary>Всплывающее уведомление от значка.</summary>
    public void ShowBalloon(string title, string text)
    {
        if (_disposed || !_visible)
        {
            return;
        }

        var data = Data();
        data.uFlags = NifInfo;
        // The 63 and 255 limits match the 64- and 256-char buffers minus the terminating null.
        data.szInfoTitle = title.Length > 63 ? title[..63] : title;
        data.szInfo = text.Length > 255 ? text[..255] : text;
        data.dwInfoFlags = NiifInfo;
        if (!Shell_NotifyIcon(NimModify, ref data))
        {
            Log.Warning("Трей: уведомление не показано (код {Error})", Marshal.GetLastWin32Error());
        }
    }

    private void Remove()
    {
        var data = Data();
        Shell_NotifyIcon(NimDelete, ref data);
    }

    /// <summary>
    /// The window handle together with uID 1 identifies the icon, so every add, modify and delete
    /// targets the same entry. cbSize tells the shell which struct layout is being passed.
    /// </summary>
    private NotifyIconData Data() => new()
    {
        cbSize = Marshal.SizeOf<NotifyIconData>(),
        hWnd = _window.Handle,
        uID = 1,
        szTip = string.Empty,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == CallbackMessage)
        {
            // Only the low 16 bits of lParam are kept; they carry the mouse message or the NIN_
            // balloon event.
            int mouse = (int)(lParam.ToInt64() & 0xFFFF);
            if (mouse is WmLButtonUp or WmRButtonUp or NinBalloonUserClick)
            {
                Click?.Invoke(this, EventArgs.Empty);
            }

            // Only the icon callback is marked handled; all other messages, including
            // TaskbarCreated, fall through to default processing.
            handled = true;
        }
        else if (msg == unchecked((int)_taskbarCreated) && _visible)
        {
            // Проводник перезапустили и в панели пустое место вместо нашего значка —
            // вешаем его заново, иначе до перезапуска лаунчера иконка пропадает навсегда.
            Add();
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This must come before _disposed is set, because the setter returns early once disposed
        // and the icon would stay in the tray.
        Visible = false;
        _disposed = true;
        // The hook is removed before the window is destroyed, so WndProc receives no messages
        // during teardown.
        _window.RemoveHook(WndProc);
        _window.Dispose();
        if (_ownsIcon)
        {
            DestroyIcon(_icon);
        }
    }

    /// <summary>
    /// Field order and sizes must match the native NOTIFYICONDATAW layout; Unicode marshalling
    /// fills the ByValTStr buffers as wide characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    /// <summary>
    /// SetLastError lets Add and ShowBalloon log Marshal.GetLastWin32Error when a call fails.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr[]? large, IntPtr[] small, uint count);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
}
