// Stand-in for the game's IL2CPP UniRx (Il2CppUniRx): reactive properties and the reactive
// collection the game keeps its blackboard values and search results in. Plain holders.
using System.Collections.Generic;

namespace Il2CppUniRx
{
    /// <summary>
    /// Setting Value only stores it here; UniRx's ReactiveProperty also pushes each new value to
    /// its subscribers.
    /// </summary>
    public class ReactiveProperty<T> : Il2CppSystem.Object
    {
        public ReactiveProperty() { }
        public ReactiveProperty(T value) { Value = value; }
        public T Value { get; set; }
    }

    public class BoolReactiveProperty : ReactiveProperty<bool>
    {
        public BoolReactiveProperty() { }
        public BoolReactiveProperty(bool value) : base(value) { }
    }

    public class IntReactiveProperty : ReactiveProperty<int>
    {
        public IntReactiveProperty() { }
        public IntReactiveProperty(int value) : base(value) { }
    }

    public class FloatReactiveProperty : ReactiveProperty<float>
    {
        public FloatReactiveProperty() { }
        public FloatReactiveProperty(float value) : base(value) { }
    }

    public class StringReactiveProperty : ReactiveProperty<string>
    {
        public StringReactiveProperty() { }
        public StringReactiveProperty(string value) : base(value) { }
    }

    public class ReactiveCollection<T> : Il2CppSystem.Object
    {
        private readonly List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] => _items[i];
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
    }
}
