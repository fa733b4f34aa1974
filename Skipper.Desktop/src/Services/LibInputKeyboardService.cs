using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Skipper.Core.Enums;
using Skipper.Interfaces;
using Skipper.Views;
using Splat;

namespace Skipper.Desktop.Services;

/// <summary>
/// Reads key events straight from libinput on a background thread and turns bound key releases into
/// app actions on the UI thread, without relying on the windowing layer for keyboard input.
/// </summary>
internal class LibInputKeyboardService
{
    // Keyboard event types from libinput
    private const int LIBINPUT_EVENT_KEYBOARD_KEY = 300;

    // Key states
    private const int LIBINPUT_KEY_STATE_RELEASED = 0;
    private const int LIBINPUT_KEY_STATE_PRESSED = 1;

    // File access flags
    private const int O_RDONLY = 0;
    private const int O_RDWR = 2;
    private const short POLLIN = 0x001;
    private const int EINTR = 4;

    private Thread _thread;

    #region libInput P/Invoke
    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr libinput_path_create_context(ref libinput_interface @interface, IntPtr user_data);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr libinput_udev_create_context(ref libinput_interface @interface, IntPtr user_data, IntPtr udev);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern int libinput_udev_assign_seat(IntPtr libinput, string seat_id);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr libinput_path_add_device(IntPtr libinput, string path);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern int libinput_dispatch(IntPtr libinput);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr libinput_get_event(IntPtr libinput);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern int libinput_event_get_type(IntPtr @event);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr libinput_event_get_keyboard_event(IntPtr @event);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint libinput_event_keyboard_get_key(IntPtr keyboard_event);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern int libinput_event_keyboard_get_key_state(IntPtr keyboard_event);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern void libinput_event_destroy(IntPtr @event);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern void libinput_unref(IntPtr libinput);

    [DllImport("libinput.so.10", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr libinput_get_fd(IntPtr libinput);

    [DllImport("libudev.so.1", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr udev_new();

    [DllImport("libudev.so.1", CallingConvention = CallingConvention.Cdecl)]
    private static extern void udev_unref(IntPtr udev);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    static extern int open(string pathname, int flags);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    static extern int close(int fd);

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    static extern int poll(ref pollfd fds, uint nfds, int timeout);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int OpenRestrictedCallback(string path, int flags, IntPtr user_data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CloseRestrictedCallback(int fd, IntPtr user_data);

    /// <summary>
    /// libinput calls this to open each device node; it must return the file descriptor, or a
    /// negative value on failure.
    /// </summary>
    private static int OpenRestricted(string path, int flags, IntPtr user_data)
    {
        return open(path, flags);
    }

    private static void CloseRestricted(int fd, IntPtr user_data)
    {
        close(fd);
    }

    /// <summary>
    /// Field order must match the C struct, because libinput reads it as two function pointers in
    /// this sequence.
    /// </summary>
    private struct libinput_interface
    {
        public IntPtr open_restricted;
        public IntPtr close_restricted;
    }

    /// <summary>
    /// Layout must match the C pollfd struct: an int descriptor followed by two shorts.
    /// </summary>
    private struct pollfd
    {
        public int fd;
        public short events;
        public short revents;
    }
    #endregion

    public void Start()
    {
        // A background thread never keeps the process alive at shutdown, because the loop below
        // has no stop signal.
        _thread = new Thread(() =>
        {
            KeyboardHandler();
        })
        {
            IsBackground = true,
            Name = "libInput reader"
        };

        _thread.Start();
    }

    /// <summary>
    /// Only key releases with a configured binding do anything; key presses, unbound keys and a
    /// missing configuration are ignored. The element, physical key and symbol are not used here.
    /// </summary>
    public void ProcessRawEvent(IInputElement? element, Key key, PhysicalKey physicalKey, string? keySymbol, RawKeyEventType rawKeyEvent)
    {
        if(rawKeyEvent == RawKeyEventType.KeyUp && Program.s_systemServices?.GetConfiguration().KeyBindings is not null && Program.s_systemServices.GetConfiguration().KeyBindings.TryGetValue(key, out AppAction action))
        {
            Locator.Current.GetService<ILog>()?.LogDebug($"Found key binding {key}, running action {action}.");
            Locator.Current.GetService<IUI>()?.InvokeAction(action);
            return;
        }
    }


    private void KeyboardHandler()
    {
        try
        {
            // These locals keep the delegates reachable. If they were collected, libinput would
            // call into freed thunks through the function pointers passed below.
            OpenRestrictedCallback openCallback = OpenRestricted;
            CloseRestrictedCallback closeCallback = CloseRestricted;

            var interfaceStruct = new libinput_interface()
            {
                open_restricted = Marshal.GetFunctionPointerForDelegate(openCallback),
                close_restricted = Marshal.GetFunctionPointerForDelegate(closeCallback),
            };
            // Later failures call log without a null check, so this service assumes an ILog is
            // registered.
            var log = Locator.Current.GetService<ILog>();



            IntPtr udev = udev_new();
            if (udev == IntPtr.Zero)
            {
                log.LogError("Failed to create udev context", null);
                return;
            }

            // Each failure path releases only what was created before it, in reverse order: first
            // libinput, then udev.
            IntPtr libinput = libinput_udev_create_context(ref interfaceStruct, IntPtr.Zero, udev);
            if (libinput == IntPtr.Zero)
            {
                log.LogError("Failed to create libinput context", null);
                udev_unref(udev);
                return;
            }

            // Binding to seat0 makes libinput pick up every input device on that seat through
            // udev, including hot-plugged ones.
            if (libinput_udev_assign_seat(libinput, "seat0") != 0)
            {
                log.LogError("Failed to assign seat", null);
                libinput_unref(libinput);
                udev_unref(udev);
                return;
            }

            // Get the file descriptor
            IntPtr fd = libinput_get_fd(libinput);
            // The fd is read once. libinput keeps the same descriptor for the whole life of the
            // context, so polling it in the loop is valid.
            int fdValue = fd.ToInt32();

            // Prepare poll structure
            var pfd = new pollfd
            {
                fd = fdValue,
                events = POLLIN,
                revents = 0
            };

            try
            {
                // The loop ends only on a poll error or an exception. The 100 ms timeout wakes it
                // even when idle, and dispatch is called either way.
                while (true)
                {
                    // Wait for events with 100ms timeout
                    int result = poll(ref pfd, 1, 100);
                    if (result < 0)
                    {
                        // A signal that interrupts the wait is no error: wait again.
                        if (Marshal.GetLastPInvokeError() == EINTR)
                            continue;
                        log.LogError("libInput: Poll error", null);
                        break;
                    }

                    // Dispatch events
                    libinput_dispatch(libinput);

                    // Process all available events
                    IntPtr evt;
                    // Every queued event must be taken and destroyed, keyboard or not. Events left
                    // unread or undestroyed build up inside libinput.
                    while ((evt = libinput_get_event(libinput)) != IntPtr.Zero)
                    {
                        // Check if it's a keyboard event
                        if (libinput_event_get_type(evt) == LIBINPUT_EVENT_KEYBOARD_KEY)
                        {
                            var kbdEvent = libinput_event_get_keyboard_event(evt);
                            uint keyCode = libinput_event_keyboard_get_key(kbdEvent);
                            int keyState = libinput_event_keyboard_get_key_state(kbdEvent);

                            // Convert key state to readable format
                            string state = keyState == LIBINPUT_KEY_STATE_PRESSED ? "PRESSED" : "RELEASED";
                           

                            // Print the key event
                            
                            var avaloniaKey = GetAvaloniaKey(keyCode);
                            // Keys missing from GetAvaloniaKey reach ProcessRawEvent as Key.None
                            // and match a binding only if Key.None is bound.
                            log.LogDebug($"Key: {keyCode} ({GetKeyName(keyCode)}, Avalonia {avaloniaKey}) - State: {state}");
                            // Fire off some event.
                            // For now, we only do the main view, but we might want to propagate this further in the future.
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                // Invoke blocks this reader thread until the UI thread has handled
                                // the key, so events are applied in the order they arrive.
                                TopLevel? topLevelControl = TopLevel.GetTopLevel(MainView.Instance);
                                if (topLevelControl is not null)
                                {
                                    log.LogDebug("Top level found passing key event to element.");
                                    
                                    IInputElement? element = topLevelControl.FocusManager.GetFocusedElement();
                                    ProcessRawEvent(element, avaloniaKey, (PhysicalKey)keyCode, GetKeyName(keyCode), keyState == LIBINPUT_KEY_STATE_PRESSED ? RawKeyEventType.KeyDown : RawKeyEventType.KeyUp);
                                }

                            });
                        }

                        // Destroy the event to free memory
                        libinput_event_destroy(evt);
                    }
                }
            }
            finally
            {
                // Runs whether the loop breaks on a poll error or throws, so the context is
                // released before the udev handle it depends on.
                libinput_unref(libinput);
                udev_unref(udev);
                Console.WriteLine("Cleanup completed");
            }

            // Reached only after the loop ends. This keeps the callbacks alive for as long as the
            // context can still call them.
            GC.KeepAlive(openCallback);
            GC.KeepAlive(closeCallback);
        }
        catch (Exception ex)
        {
            Locator.Current.GetService<ILog>()?.LogError("LibInputKeyboardService exception", ex);
        }
    }

    /// <summary>
    /// Codes are Linux evdev key codes. Unlisted codes fall back to the number itself, for example
    /// 59 gives "59".
    /// </summary>
    private static string GetKeyName(uint keyCode)
    {
        return keyCode switch
        {
            1 => "ESC",
            2 => "1",
            3 => "2",
            4 => "3",
            5 => "4",
            6 => "5",
            7 => "6",
            8 => "7",
            9 => "8",
            10 => "9",
            11 => "0",
            16 => "Q",
            17 => "W",
            18 => "E",
            19 => "R",
            20 => "T",
            21 => "Y",
            22 => "U",
            23 => "I",
            24 => "O",
            25 => "P",
            30 => "A",
            31 => "S",
            32 => "D",
            33 => "F",
            34 => "G",
            35 => "H",
            36 => "J",
            37 => "K",
            38 => "L",
            44 => "Z",
            45 => "X",
            46 => "C",
            47 => "V",
            48 => "B",
            49 => "N",
            50 => "M",
            28 => "ENTER",
            57 => "SPACE",
            14 => "BACKSPACE",
            15 => "TAB",
            42 => "LSHIFT",
            54 => "RSHIFT",
            29 => "LCTRL",
            97 => "RCTRL",
            56 => "LALT",
            100 => "RALT",
            _ => keyCode.ToString()
        };
    }

    /// <summary>
    /// Uses the same evdev codes as GetKeyName but covers more keys, so F-keys and arrows get an
    /// Avalonia key even though they are logged by number.
    /// </summary>
    private static Key GetAvaloniaKey(uint keyCode)
    {
        return keyCode switch
        {
            1 => Key.Escape,           // ESC
            2 => Key.D1,               // 1
            3 => Key.D2,               // 2
            4 => Key.D3,               // 3
            5 => Key.D4,               // 4
            6 => Key.D5,               // 5
            7 => Key.D6,               // 6
            8 => Key.D7,               // 7
            9 => Key.D8,               // 8
            10 => Key.D9,              // 9
            11 => Key.D0,              // 0
            16 => Key.Q,               // Q
            17 => Key.W,               // W
            18 => Key.E,               // E
            19 => Key.R,               // R
            20 => Key.T,               // T
            21 => Key.Y,               // Y
            22 => Key.U,               // U
            23 => Key.I,               // I
            24 => Key.O,               // O
            25 => Key.P,               // P
            30 => Key.A,               // A
            31 => Key.S,               // S
            32 => Key.D,               // D
            33 => Key.F,               // F
            34 => Key.G,               // G
            35 => Key.H,               // H
            36 => Key.J,               // J
            37 => Key.K,               // K
            38 => Key.L,               // L
            44 => Key.Z,               // Z
            45 => Key.X,               // X
            46 => Key.C,               // C
            47 => Key.V,               // V
            48 => Key.B,               // B
            49 => Key.N,               // N
            50 => Key.M,               // M
            28 => Key.Enter,           // ENTER
            57 => Key.Space,           // SPACE
            14 => Key.Back,            // BACKSPACE
            15 => Key.Tab,             // TAB
            42 => Key.LeftShift,       // LSHIFT
            54 => Key.RightShift,      // RSHIFT
            29 => Key.LeftCtrl,        // LCTRL
            97 => Key.RightCtrl,       // RCTRL
            56 => Key.LeftAlt,         // LALT
            100 => Key.RightAlt,       // RALT
            59 => Key.F1,              // F1
            60 => Key.F2,              // F2
            61 => Key.F3,              // F3
            62 => Key.F4,              // F4
            63 => Key.F5,              // F5
            64 => Key.F6,              // F6
            65 => Key.F7,              // F7
            66 => Key.F8,              // F8
            67 => Key.F9,              // F9
            68 => Key.F10,             // F10
            87 => Key.F11,             // F11
            88 => Key.F12,             // F12
            102 => Key.Home,           // HOME
            103 => Key.Up,             // UP ARROW
            104 => Key.PageUp,         // PAGE UP
            105 => Key.Left,           // LEFT ARROW
            106 => Key.Right,          // RIGHT ARROW
            107 => Key.End,            // END
            108 => Key.Down,           // DOWN ARROW
            109 => Key.PageDown,       // PAGE DOWN
            110 => Key.Insert,         // INSERT
            111 => Key.Delete,         // DELETE
            113 => Key.VolumeMute,     // MUTE
            114 => Key.VolumeDown,     // VOLUME DOWN
            115 => Key.VolumeUp,       // VOLUME UP
            _ => Key.None              // Unknown
        };
    }

}
