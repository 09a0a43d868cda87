// Stand-in for the IL2CPP copies of .NET types the game hands out (Il2CppSystem.*): Nullable<T>,
// the generic List<T> with its read-only interfaces (classes here, as in the interop assemblies,
// so TryCast between them works), and CancellationToken.
using System;

namespace Il2CppSystem
{
    public class Nullable<T> : Object
    {
        public Nullable(T value) { Value = value; HasValue = true; }

        public bool HasValue { get; }
        public T Value { get; }
    }
}

namespace Il2CppSystem.Threading
{
    public class CancellationToken : Object
    {
        public static CancellationToken None { get; } = new CancellationToken();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public abstract class IReadOnlyCollection<T> : Object
    {
        public abstract int Count { get; }
    }

    public abstract class IReadOnlyList<T> : IReadOnlyCollection<T>
    {
        public abstract T this[int i] { get; }
    }

    public class List<T> : IReadOnlyList<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public override int Count => _items.Count;
        public override T this[int i] => _items[i];

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
    }
}
