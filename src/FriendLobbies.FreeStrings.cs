using System;
using System.Runtime.InteropServices;

namespace V2T
{
    internal static partial class FriendLobbies
    {
        /// <summary>The ids and the id array the last query was handed.</summary>
        private static void FreeStrings()
        {
            foreach (var p in _strings) Marshal.FreeHGlobal(p);
            _strings.Clear();
            if (_array != IntPtr.Zero) Marshal.FreeHGlobal(_array);
            // Reset so that a second call, from Finish or Fail after AskNextBatch, never frees the
            // same array twice.
            _array = IntPtr.Zero;
        }
    }
}
