// Stand-in for Il2CppInterop.Runtime, which wraps the game's native IL2CPP objects for managed code.
// Here every object is managed; a pointer is only a number unique to each object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>Hands out the native pointers.</summary>
    public static class IL2CPP
    {
        private static long _last = 0x10000;
        public static IntPtr NewObject() => (IntPtr)Interlocked.Add(ref _last, 16);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed wrapper of a native object.</summary>
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase() : this(IntPtr.Zero) { }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer != IntPtr.Zero ? pointer : IL2CPP.NewObject();

        public IntPtr Pointer { get; protected set; }

        /// <summary>This object as T, or null when it is of another type.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array: enumerable and convertible to a managed one.</summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppArrayBase(T[] items) => _items = items;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?._items;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Managed classes must be registered before the engine can create them as components.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member of an injected class out of IL2CPP.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's native list.</summary>
    public class List<T> : Il2CppObjectBase, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
