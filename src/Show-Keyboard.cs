/*
 * Shows or hides a Windows on-screen keyboard and logs each step to a temp file. A "hide" argument
 * closes the touch keyboard window and hides the osk window. Otherwise, if neither keyboard is
 * already up, touch-capable machines first try the COM toggle, then launching TabTip with polling,
 * and fall back to osk.exe. Every osk window that is shown is placed by DockBottom over the bottom
 * 40% of the foreground window's monitor. SetProcessDPIAware runs first, so that all rectangles
 * read and set are in the same pixel units.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("37C994E7-432B-4834-A2F7-DCE1F13B834B")]
interface ITipInvocation
{
    void Toggle(IntPtr hwnd);
}

[ComImport, Guid("4ce576fa-83dc-4f88-951c-9d0782b4e376")]
class UIHostNoLaunch { }

class ShowKeyboard
{
    const uint MONITOR_DEFAULTTOPRIMARY = 1;
    const int SW_HIDE = 0, SW_SHOW = 5, SW_RESTORE = 9;
    const uint WM_SYSCOMMAND = 0x112;
    const int SC_CLOSE = 0xF060;
    const int SM_DIGITIZER = 94;
    const int NID_READY = 0x80;
    static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
    const int DWMWA_CLOAKED = 14;

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }

    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    // The area of the monitor the foreground window is on, or the primary one
    // if there is no foreground window: the whole monitor when that window is
    // fullscreen, otherwise the monitor's work area.
    static RECT WorkArea()
    {
        // A zero handle here makes the fullscreen test below false, so the work area is used.
        IntPtr win = GetForegroundWindow();

        var info = new MONITORINFO();
        info.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
        GetMonitorInfo(MonitorFromWindow(win, MONITOR_DEFAULTTOPRIMARY), ref info);

        RECT rc;
        // Fullscreen means the window's rectangle covers the whole monitor rectangle, edges
        // included. A window that only fills the work area keeps the taskbar excluded.
        bool full = win != IntPtr.Zero && GetWindowRect(win, out rc)
            && rc.Left <= info.rcMonitor.Left && rc.Top <= info.rcMonitor.Top
            && rc.Right >= info.rcMonitor.Right && rc.Bottom >= info.rcMonitor.Bottom;
        return full ? info.rcMonitor : info.rcWork;  // fullscreen app: use the whole screen
    }

    // The dock zone within that area: its bottom 40%.
    static RECT BottomRect()
    {
        RECT wa = WorkArea();
        // Integer math truncates. For example, an area with Top 0 and Bottom 1040 gives height
        // 416, so the dock zone spans 624 to 1040.
        int height = (wa.Bottom - wa.Top) * 40 / 100;
        return new RECT { Left = wa.Left, Right = wa.Right, Top = wa.Bottom - height, Bottom = wa.Bottom };
    }

    static void DockBottom(IntPtr hwnd)
    {
        RECT r = BottomRect();
        // HWND_TOPMOST keeps osk above the app. SWP_NOACTIVATE leaves focus in the window being
        // typed into, and SWP_SHOWWINDOW also shows a hidden window.
        bool ok = SetWindowPos(hwnd, HWND_TOPMOST, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
            SWP_NOACTIVATE | SWP_SHOWWINDOW);
        Log("dock bottom: " + ok);
    }

    // Remember the position so osk.exe (the visible keyboard) opens bottom-docked.
    static void SaveOskBottomPosition()
    {
        try
        {
            RECT r = BottomRect();
            // These values only take effect when osk.exe next starts, which is why Main calls this
            // just before launching it. Any registry failure is logged and otherwise ignored.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Osk"))
            {
                key.SetValue("WindowLeft", r.Left, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("WindowTop", r.Top, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("WindowWidth", r.Right - r.Left, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("WindowHeight", r.Bottom - r.Top, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }
        catch (Exception e) { Log("osk position not saved: " + e.Message); }
    }

    // TabTip.exe in the 64-bit Common Files folder.
    static string GetTabTipPath()
    {
        // CommonProgramW6432 points at the 64-bit folder even from a 32-bit process. The next
        // variable and then the literal path are fallbacks when it is unset.
        string common = Environment.GetEnvironmentVariable("CommonProgramW6432")
            ?? Environment.GetEnvironmentVariable("CommonProgramFiles")
            ?? @"C:\Program Files\Common Files";
        return Path.Combine(common, "microsoft shared", "ink", "TabTip.exe");
    }

    // Appended to %TEMP%\ShowKeyboard.log.
    static void Log(string msg)
    {
        // The timestamp holds the time of day only. Any write failure is swallowed, so logging can
        // never stop the program.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ShowKeyboard.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\n"); } catch { }
    }

    // Visible and taller than 50px, so a collapsed strip doesn't count as a
    // shown keyboard.
    static bool IsReallyVisible(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindowVisible(hwnd)) return false;
        RECT r;
        return GetWindowRect(hwnd, out r) && (r.Bottom - r.Top) > 50;
    }

    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

    // A running TextInputHost alone isn't enough: one of its windows must be
    // really visible and not cloaked.
    static bool IsTextInputHostVisible()
    {
        Process[] hosts = Process.GetProcessesByName("TextInputHost");
        if (hosts.Length == 0) return false;
        bool visible = false;
        // Returning false from the callback stops EnumWindows once one qualifying window is found.
        // Returning true moves on to the next top-level window.
        EnumWindows((hwnd, l) => {
            uint pid;
            GetWindowThreadProcessId(hwnd, out pid);
            foreach (Process h in hosts)
            {
                if (h.Id != pid || !IsReallyVisible(hwnd)) continue;
                int cloaked;
                // If the cloak state can't be read (nonzero HRESULT), the window is treated as not
                // visible. The size 4 is the byte size of the int out value.
                if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out cloaked, 4) != 0 || cloaked != 0) continue;
                visible = true;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return visible;
    }

    static bool IsTouchKeyboardVisible() =>
        IsReallyVisible(FindWindow("IPTip_Main_Window", null)) || IsTextInputHostVisible();

    [STAThread]
    static int Main(string[] args)
    {
        // This must run before any rectangle is read, so that monitor, window and SetWindowPos
        // coordinates agree.
        SetProcessDPIAware();
        // Only an exact lowercase "hide" as the first argument hides. Any other arguments lead to
        // the show path.
        bool hide = args.Length > 0 && args[0] == "hide";
        Log("args=" + string.Join(",", args));

        if (hide)
        {
            IntPtr touch = FindWindow("IPTip_Main_Window", null);
            // The close is posted, not sent, so this does not wait for the touch keyboard to
            // handle it.
            if (touch != IntPtr.Zero) PostMessage(touch, WM_SYSCOMMAND, (IntPtr)SC_CLOSE, IntPtr.Zero);
            IntPtr oskWindow = FindWindow("OSKMainClass", null);
            // osk is only hidden here and keeps running. A later show call then finds it and
            // restores it at the FindWindow step below.
            if (oskWindow != IntPtr.Zero) ShowWindow(oskWindow, SW_HIDE);
            Log("hide done");
            return 0;
        }

        FindWindow("IPTip_Main_Window", null);
        IntPtr existingOsk = FindWindow("OSKMainClass", null);

        if (IsTouchKeyboardVisible())
        {
            Log("already visible (TabTip)");
            return 0;
        }

        // An osk window that is already visible is re-docked, in case the foreground monitor or
        // fullscreen state has changed.
        if (IsReallyVisible(existingOsk))
        {
            DockBottom(existingOsk);
            Log("already visible (osk)");
            return 0;
        }

        // With no touch input the on-screen keyboard is osk.exe, so that's
        // what to use there.
        if (HasTouchScreen())
        {
            bool toggled = TryToggle();

            // Give the toggled keyboard time to appear before launching TabTip.
            if (toggled && WaitVisible(1500)) return 0;

            string tabTipPath = GetTabTipPath();
            Log("launch: " + tabTipPath + " exists=" + File.Exists(tabTipPath));
            if (!toggled && File.Exists(tabTipPath))
            {
                try { Process.Start(tabTipPath); }
                catch (Exception e) { Log("TabTip launch FAILED: " + e.Message); }
                // Wait for the keyboard, retrying the COM toggle until it succeeds.
                for (int i = 0; i < 15; i++)
                {
                    System.Threading.Thread.Sleep(200);
                    if (IsTouchKeyboardVisible()) { Log("TabTip visible"); return 0; }
                    if (!toggled) toggled = TryToggle();
                }
            }
        }
        else
        {
            Log("no touch screen, using osk");
        }

        IntPtr osk = FindWindow("OSKMainClass", null);
        if (osk != IntPtr.Zero)
        {
            // SW_RESTORE brings back a minimized osk, and SW_SHOW brings back one hidden by the
            // hide path.
            ShowWindow(osk, SW_RESTORE);
            ShowWindow(osk, SW_SHOW);
            DockBottom(osk);
            Log("osk restored");
            return 0;
        }

        // Only when osk isn't running: save the position it opens at.
        SaveOskBottomPosition();
        try
        {
            Process.Start("osk.exe");
            Log("osk launched");
        }
        catch (Exception e)
        {
            Log("osk launch FAILED: " + e.Message);
            // This is the only nonzero exit code. A launched osk that never becomes visible still
            // returns 0.
            return 1;
        }
        // Polls for up to 30 × 100 ms, about 3 s. If osk doesn't become really visible in that
        // time, it is left at the position saved in the registry.
        for (int i = 0; i < 30; i++)
        {
            System.Threading.Thread.Sleep(100);
            osk = FindWindow("OSKMainClass", null);
            if (IsReallyVisible(osk))
            {
                DockBottom(osk);
                break;
            }
        }
        return 0;
    }

    // TabletPC input devices (pen or touch).
    static bool HasTouchScreen()
    {
        // NID_READY is a bit flag within SM_DIGITIZER, so it is tested with a mask and not an
        // equality check.
        return (GetSystemMetrics(SM_DIGITIZER) & NID_READY) != 0;
    }

    static bool TryToggle()
    {
        try
        {
            // Any failure to create the object or call Toggle lands in the catch and is reported
            // as false. The caller then falls back to launching TabTip.
            var tip = (ITipInvocation)new UIHostNoLaunch();
            tip.Toggle(GetDesktopWindow());
            Marshal.ReleaseComObject(tip);
            Log("COM toggle OK");
            return true;
        }
        catch (Exception e)
        {
            Log("COM toggle FAILED: " + e.Message);
            return false;
        }
    }

    static bool WaitVisible(int ms)
    {
        // This checks once every 100 ms. For example, 1500 gives 15 checks, and any value of 0 or
        // less returns false without waiting.
        for (int i = 0; i < ms; i += 100)
        {
            System.Threading.Thread.Sleep(100);
            if (IsTouchKeyboardVisible()) return true;
        }
        return false;
    }
}
