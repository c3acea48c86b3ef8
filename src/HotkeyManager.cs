/*
 * Registers system-wide hotkeys through user32 and raises KeyPressed when one fires. A hidden
 * NativeWindow owns the handle the hotkeys are bound to. Its WndProc turns each WM_HOTKEY message
 * into HotkeyEventArgs and raises Pressed, which the manager forwards to its own subscribers. Each
 * registration takes the next id from a counter. Dispose unregisters every id from that counter
 * down to 1 before destroying the window, so the window must outlive all registrations.
 */
using System;
using System.Windows.Forms;

namespace App
{

    public sealed partial class HotkeyManager : IDisposable
    {
        private readonly HotkeyWindow window;
        /// <summary>
        /// Last id handed to RegisterHotKey; it starts at 0, so the first hotkey gets id 1.
        /// </summary>
        private int currentId;
        private EventHandler<HotkeyEventArgs> keyPressed;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);


        public HotkeyManager()
        {
            window = new HotkeyWindow();
            window.Pressed += OnWindowPressed;
        }

        public void RegisterHotKey(Modifiers modifier, Keys key)
        {
            // The id advances before the call, so a failed registration still uses up an id, which
            // Dispose later passes to UnregisterHotKey as well.
            currentId++;
            // The Modifiers value and the Keys value go straight through as the Win32 modifier
            // flags and virtual-key code.
            if (!RegisterHotKey(window.Handle, currentId, (uint)modifier, (uint)key))
            {
                throw new InvalidOperationException("Couldn't register the hotkey.");
            }
        }

        private void OnWindowPressed(object sender, HotkeyEventArgs e)
        {
            // With no subscribers the press is dropped.
            if (keyPressed != null)
            {
                keyPressed(this, e);
            }
        }

        public void Dispose()
        {
            // Counting down from currentId to 1 covers every id ever handed out, including ids
            // whose registration failed.
            for (int id = currentId; id > 0; id--)
            {
                UnregisterHotKey(window.Handle, id);
            }

            window.Dispose();
        }

        public event EventHandler<HotkeyEventArgs> KeyPressed
        {
            add
            {
                EventHandler<HotkeyEventArgs> current, original;
                current = this.keyPressed;
                // Lock-free subscribe: it combines the handler with a snapshot, and
                // CompareExchange stores the result only if the field still holds that snapshot.
                // Otherwise it retries with the value another thread wrote.
                do
                {
                    original = current;
                    EventHandler<HotkeyEventArgs> combined = (EventHandler<HotkeyEventArgs>)System.Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.keyPressed, combined, original);
                } while ((object)current != (object)original);
            }
            remove
            {
                EventHandler<HotkeyEventArgs> current, original;
                current = this.keyPressed;
                // Same retry loop as add, removing the handler instead of combining it.
                do
                {
                    original = current;
                    EventHandler<HotkeyEventArgs> combined = (EventHandler<HotkeyEventArgs>)System.Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.keyPressed, combined, original);
                } while ((object)current != (object)original);
            }
        }

        private class HotkeyWindow : NativeWindow, IDisposable
        {
            private EventHandler<HotkeyEventArgs> pressed;

            public HotkeyWindow()
            {
                // The window is created but never shown, so its handle exists from construction
                // and RegisterHotKey can use it at once.
                CreateHandle(new CreateParams { Caption = "" });
            }

            /// <summary>
            /// 0x0312 is the Win32 hotkey message.
            /// </summary>
            private const int WmHotkey = 0x0312;

            public void Dispose()
            {
                DestroyHandle();
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);

                if (m.Msg == WmHotkey)
                {
                    // WM_HOTKEY packs the virtual-key code in the high word of lParam and the
                    // modifier flags in the low word. For example, 0x00700006 gives key 0x70 (F1)
                    // and modifiers 6 (Control | Shift).
                    Keys keys = (Keys)(((int)m.LParam & 0xFFFF0000) >> 16);
                    Modifiers modifier = (Modifiers)((int)m.LParam & 0x0000FFFF);
                    if (pressed != null)
                    {
                        pressed(this, new HotkeyEventArgs(modifier, keys));
                    }
                }
            }

            public event EventHandler<HotkeyEventArgs> Pressed
            {
                add
                {
                    EventHandler<HotkeyEventArgs> current, original;
                    current = this.pressed;
                    do
                    {
                        original = current;
                        EventHandler<HotkeyEventArgs> combined = (EventHandler<HotkeyEventArgs>)System.Delegate.Combine(original, value);
                        current = System.Threading.Interlocked.CompareExchange(ref this.pressed, combined, original);
                    } while ((object)current != (object)original);
                }
                remove
                {
                    EventHandler<HotkeyEventArgs> current, original;
                    current = this.pressed;
                    do
                    {
                        original = current;
                        EventHandler<HotkeyEventArgs> combined = (EventHandler<HotkeyEventArgs>)System.Delegate.Remove(original, value);
                        current = System.Threading.Interlocked.CompareExchange(ref this.pressed, combined, original);
                    } while ((object)current != (object)original);
                }
            }
        }

        /// <summary>
        /// Carries the decoded key and modifier pair from WndProc to subscribers; it can only be
        /// built inside this assembly.
        /// </summary>
        public class HotkeyEventArgs : EventArgs
        {
            private readonly Keys key;
            private readonly Modifiers modifiers;
            internal HotkeyEventArgs(Modifiers modifiers, Keys key)
            {
                this.modifiers = modifiers;
                this.key = key;
            }

            public Modifiers Modifiers
            {
                get
                {
                    return modifiers;
                }
            }
            public Keys Key
            {
                get
                {
                    return key;
                }
            }
        }

        /// <summary>
        /// The values equal the Win32 MOD_ flags, so they combine with |: Control | Alt is 3.
        /// </summary>
        [System.Flags]
        public enum Modifiers : uint
        {
            Alt = 0x0001,
            Control = 0x0002,
            Shift = 0x0004,
            Win = 0x0008,
        }
    }
}
