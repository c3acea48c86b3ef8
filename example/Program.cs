using System;
using System.Windows.Forms;
using App;

// Prints each press of Control+Shift+F1 and ends on Control+Shift+Q. Needs an X session.
static class Program
{
    static void Main()
    {
        HotkeyManager manager = new HotkeyManager();
        manager.KeyPressed += (sender, e) =>
        {
            Console.WriteLine(e.Modifiers + " " + e.Key);
            if (e.Key == Keys.Q)
            {
                Application.ExitThread();
            }
        };
        manager.RegisterHotKey(HotkeyManager.Modifiers.Control | HotkeyManager.Modifiers.Shift, Keys.F1);
        manager.RegisterHotKey(HotkeyManager.Modifiers.Control | HotkeyManager.Modifiers.Shift, Keys.Q);
        Console.WriteLine("Press Control+Shift+F1, or Control+Shift+Q to quit.");
        Application.Run();
        try
        {
            manager.Dispose();
        }
        catch (InvalidCastException)
        {
            // Mono 6.8's NativeWindow.DestroyHandle throws this for a window that no control owns.
        }
    }
}
