// Stand-in for Il2CppInterop: the base of every wrapped engine object, and the engine's arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        static long lastPointer;

        // Unique per object, like the native object's address.
        public IntPtr Pointer { get; private set; }
        // Nothing is garbage-collected out from under a managed object here.
        public bool WasCollected => false;

        protected Il2CppObjectBase() => NewPointer();
        protected Il2CppObjectBase(IntPtr pointer) : this() { }

        internal void NewPointer() => Pointer = (IntPtr)Interlocked.Increment(ref lastPointer);
        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        readonly T[] items;
        internal Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
    }
}
