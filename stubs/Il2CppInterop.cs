// Stand-in for Il2CppInterop's array wrappers: plain managed arrays behind the IL2CPP array shapes
// the mod names (Il2CppArrayBase<T>, Il2CppStructArray<T>, Il2CppReferenceArray<T>).
using System;

namespace Il2CppInterop.Runtime
{
    /// <summary>Only here because the mod imports the namespace.</summary>
    public static class IL2CPP { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>Only here because the mod imports the namespace.</summary>
    public class Il2CppReferenceField<T> { }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }

        public int Length => Items.Length;

        public T this[int i]
        {
            get => Items[i];
            set => Items[i] = value;
        }

        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }
}
