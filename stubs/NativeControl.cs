// The host's side of the native stand-ins in native/ (user32, winmm): the keys the player presses,
// whether the game window has focus, the microphone's WAV file and the file that playback goes to.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace StandIn
{
    public static class NativeControl
    {
        [DllImport("user32.dll")] private static extern int standin_key(int vk, int down);
        [DllImport("user32.dll")] private static extern void standin_set_focus(int on);
        [DllImport("winmm.dll")] private static extern void standin_set_signal(SignalFn fn);
        [DllImport("winmm.dll")] private static extern void standin_set_mic([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
        [DllImport("winmm.dll")] private static extern void standin_set_playback([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        private delegate void SignalFn(IntPtr eventHandle);
        private static readonly SignalFn Signal = SetEvent;

        /// <summary>The key goes down: keyboard hooks see it first. False when a hook swallowed it,
        /// so it never reached the game (and GetAsyncKeyState does not see it either).</summary>
        public static bool Press(int vk) => standin_key(vk, 1) != 0;

        /// <summary>The key comes up; false when a hook swallowed the key up.</summary>
        public static bool Release(int vk) => standin_key(vk, 0) != 0;

        /// <summary>Whether the game's window is the foreground window (it is at start).</summary>
        public static void SetFocus(bool gameHasFocus) => standin_set_focus(gameHasFocus ? 1 : 0);

        /// <summary>What the microphone hears from now on, from the start of this WAV file; null for silence.</summary>
        public static void SetMicrophone(string wavPath) => standin_set_mic(wavPath);

        /// <summary>The WAV file that sound played from now on is written to; null discards it.</summary>
        public static void SetPlayback(string wavPath) => standin_set_playback(wavPath);

        // NAudio waits on a .NET event whose handle it gives winmm; only .NET can set it.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Init()
        {
            try { standin_set_signal(Signal); } catch (DllNotFoundException) { }
        }

        private static void SetEvent(IntPtr eventHandle)
        {
            try
            {
                using var e = new EventWaitHandle(false, EventResetMode.AutoReset);
                using var own = e.SafeWaitHandle;
                e.SafeWaitHandle = new SafeWaitHandle(eventHandle, false);
                e.Set();
            }
            catch (Exception) { }
        }
    }
}
