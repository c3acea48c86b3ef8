/*
 * Exercises HotkeyManager and NativeMethods against a live X session: one test fakes a key press
 * with the external xdotool tool, another posts and sends messages to a Form subclass, and a third
 * reads and sets the system clock. Hotkey events and window messages arrive only while the message
 * loop runs, so each test drives it through PumpUntil. Managers are disposed through Release so
 * that disposal's InvalidCastException does not fail a test, and the second hotkey test relies on
 * disposal freeing a combination for a new manager.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using App;
using Xunit;

public class HotkeyManagerTests
{
    private const HotkeyManager.Modifiers ControlShift = HotkeyManager.Modifiers.Control | HotkeyManager.Modifiers.Shift;

    /// <summary>
    /// PumpUntil calls Application.DoEvents every 20 ms until done() holds or 10 seconds pass; on
    /// timeout it returns silently, so callers assert afterwards, as the NotNull check after the
    /// xdotool press does.
    /// </summary>
    internal static void PumpUntil(Func<bool> done)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!done() && waited.Elapsed < TimeSpan.FromSeconds(10))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void Release(HotkeyManager manager)
    {
        try
        {
            manager.Dispose();
        }
        catch (InvalidCastException)
        {
            // Mono 6.8's NativeWindow.DestroyHandle throws this for a window that no control owns.
        }
    }

    [Fact]
    public void PressingARegisteredHotkeyRaisesKeyPressed()
    {
        HotkeyManager manager = new HotkeyManager();
        try
        {
            object sender = null;
            HotkeyManager.HotkeyEventArgs pressed = null;
            manager.KeyPressed += (s, e) => { sender = s; pressed = e; };
            manager.RegisterHotKey(ControlShift, Keys.F1);

            // WaitForExit makes sure xdotool has sent the keys before pumping starts; the
            // KeyPressed handler still runs only inside PumpUntil.
            Process.Start("xdotool", "key ctrl+shift+F1").WaitForExit();
            PumpUntil(() => pressed != null);

            Assert.NotNull(pressed);
            Assert.Same(manager, sender);
            Assert.Equal(ControlShift, pressed.Modifiers);
            Assert.Equal(Keys.F1, pressed.Key);
        }
        finally
        {
            Release(manager);
        }
    }

    [Fact]
    public void ACombinationIsHeldOnceAndReleasedByDispose()
    {
        HotkeyManager first = new HotkeyManager();
        first.RegisterHotKey(ControlShift, Keys.F2);
        // Registering the same combination twice on one manager throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => first.RegisterHotKey(ControlShift, Keys.F2));
        Release(first);

        HotkeyManager second = new HotkeyManager();
        try
        {
            // This passes without an exception only if disposing first gave up Control+Shift+F2.
            second.RegisterHotKey(ControlShift, Keys.F2);
        }
        finally
        {
            Release(second);
        }
    }
}

public class NativeMethodsTests
{
    private const int WmUser = 0x400;

    /// <summary>
    /// Receiver keeps the last message of each kind, telling WmCopyData apart by WParam 1 for the
    /// wide struct and 2 for the ANSI one, and still calls base.WndProc so the form handles every
    /// message normally.
    /// </summary>
    private class Receiver : Form
    {
        public Message? Posted { get; private set; }
        public NativeMethods.CopyDataWide? Wide { get; private set; }
        public NativeMethods.CopyDataAnsi? Ansi { get; private set; }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmUser + 1)
            {
                Posted = m;
            }
            else if (m.Msg == NativeMethods.WmCopyData && (int)m.WParam == 1)
            {
                // LParam points at the sender's struct, so its fields are copied out here while
                // the message is being handled.
                Wide = Marshal.PtrToStructure<NativeMethods.CopyDataWide>(m.LParam);
            }
            else if (m.Msg == NativeMethods.WmCopyData && (int)m.WParam == 2)
            {
                Ansi = Marshal.PtrToStructure<NativeMethods.CopyDataAnsi>(m.LParam);
            }
            base.WndProc(ref m);
        }
    }

    [Fact]
    public void MessagesReachTheWindowWithTheirValues()
    {
        using (Receiver receiver = new Receiver())
        {
            // The handle is cast to int because the NativeMethods calls take the window as an int.
            int hWnd = (int)receiver.Handle;
            // A nonzero result means the post was queued; the message reaches WndProc only once
            // the loop is pumped.
            Assert.NotEqual(0, NativeMethods.PostMessage(hWnd, WmUser + 1, 7, 9));
            HotkeyManagerTests.PumpUntil(() => receiver.Posted != null);
            Assert.Equal(7, (int)receiver.Posted.Value.WParam);
            Assert.Equal(9, (int)receiver.Posted.Value.LParam);

            NativeMethods.CopyDataWide wide = new NativeMethods.CopyDataWide { Data = (IntPtr)5, Size = 8, Payload = "abc" };
            NativeMethods.SendMessage(hWnd, NativeMethods.WmCopyData, 1, ref wide);
            HotkeyManagerTests.PumpUntil(() => receiver.Wide != null);
            Assert.Equal("abc", receiver.Wide.Value.Payload);
            Assert.Equal(8, receiver.Wide.Value.Size);
            Assert.Equal((IntPtr)5, receiver.Wide.Value.Data);

            // Data is left at its default of zero here.
            NativeMethods.CopyDataAnsi ansi = new NativeMethods.CopyDataAnsi { Size = 4, Payload = "abc" };
            NativeMethods.SendMessage(hWnd, NativeMethods.WmCopyData, 2, ref ansi);
            HotkeyManagerTests.PumpUntil(() => receiver.Ansi != null);
            Assert.Equal("abc", receiver.Ansi.Value.Payload);
        }

        // 0x1FFFFFFF is no window, so X refuses the message.
        Assert.Equal(0, NativeMethods.PostMessage(0x1FFFFFFF, WmUser + 1, 7, 9));
    }

    [Fact]
    public void SystemTimeIsUtcUntilSetSystemTimeMovesIt()
    {
        NativeMethods.SystemTime time = new NativeMethods.SystemTime();
        NativeMethods.GetSystemTime(ref time);
        DateTime now = DateTime.UtcNow;
        Assert.InRange(Read(time), now.AddSeconds(-5), now.AddSeconds(5));
        Assert.Equal((ushort)now.DayOfWeek, time.DayOfWeek);

        // 2031 is not a leap year, so February 29 is refused and SetSystemTime returns 0; changing
        // the date to May 6 makes it valid and the call succeeds.
        time = new NativeMethods.SystemTime { Year = 2031, Month = 2, Day = 29, Hour = 7, Minute = 8, Second = 9 };
        Assert.Equal(0u, NativeMethods.SetSystemTime(ref time));
        time.Month = 5;
        time.Day = 6;
        Assert.NotEqual(0u, NativeMethods.SetSystemTime(ref time));
        NativeMethods.GetSystemTime(ref time);
        DateTime set = new DateTime(2031, 5, 6, 7, 8, 9);
        // The window allows for up to 5 seconds between setting and reading; the test leaves the
        // clock at the new time.
        Assert.InRange(Read(time), set, set.AddSeconds(5));
    }

    private static DateTime Read(NativeMethods.SystemTime time)
    {
        // SystemTime holds UTC, as the UtcNow comparison above checks, but the DateTime built here
        // has an unspecified kind.
        return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Milliseconds);
    }
}
