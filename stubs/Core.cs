// Stand-in for Il2CppInterop's object base and the root of Unity's object tree, as the game's
// IL2CPP interop assemblies expose them. Plain managed objects: each has a unique Pointer, and
// TryCast<T> is a type test. Members of Object/Component/GameObject/Transform live in UnityEngine.cs.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private static readonly Dictionary<nint, Il2CppObjectBase> _byPointer = new();

        public Il2CppObjectBase()
        {
            Pointer = (nint)Interlocked.Add(ref _next, 16);
            lock (_byPointer) _byPointer[Pointer] = this;
        }

        /// <summary>A wrapper made from a pointer stands for the object that owns it.</summary>
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public nint Pointer { get; }

        public static Il2CppObjectBase FromPointer(nint p)
        {
            lock (_byPointer) return _byPointer.TryGetValue(p, out var o) ? o : null;
        }

        public T TryCast<T>() where T : class => this as T;

        /// <summary>The value a boxed IL2CPP object holds.</summary>
        public virtual T Unbox<T>() => this is Il2CppSystem.Boxed b && b.Value is T v ? v : default;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>A boxed value (an int, float or bool) as IL2CPP hands it out.</summary>
    public sealed class Boxed : Object
    {
        public Boxed(object value) { Value = value; }
        public object Value { get; }
    }
}
