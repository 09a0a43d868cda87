// Stand-in for MelonLoader's NativeHook<T>. No machine code is patched: Attach records
// target -> detour in a registry that the stand-in game's native calls go through
// (NativeHooks.Resolve, used by EpicSessions), and the Trampoline is the original export.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MelonLoader.NativeUtils
{
    public class NativeHook<T> where T : Delegate
    {
        private readonly nint _target, _detour;

        public NativeHook(nint target, nint detour) { _target = target; _detour = detour; }

        public T Trampoline { get; private set; }

        public void Attach()
        {
            Trampoline = Marshal.GetDelegateForFunctionPointer<T>(_target);
            NativeHooks.Set(_target, _detour);
        }
    }

    internal static class NativeHooks
    {
        private static readonly Dictionary<nint, nint> Detours = new();

        public static void Set(nint target, nint detour) { lock (Detours) Detours[target] = detour; }

        /// <summary>The address a call to this export reaches: its detour when one is attached.</summary>
        public static nint Resolve(nint target) { lock (Detours) return Detours.TryGetValue(target, out var d) ? d : target; }
    }
}
