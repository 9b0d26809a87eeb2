// Stand-in for Il2CppInterop (Il2CppObjectBase.TryCast, Il2CppStructArray<T>) and Il2CppSystem
// (Action<T1,T2>): the managed wrappers that the game's IL2CPP assemblies are exposed through.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of structs; here a managed array underneath.</summary>
    public sealed class Il2CppStructArray<T> : IEnumerable<T>
    {
        internal readonly T[] Items;

        public Il2CppStructArray(long size) { Items = new T[size]; }
        private Il2CppStructArray(T[] items) { Items = items; }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>((T[])arr.Clone());

        public int Length => Items.Length;

        public T this[int i]
        {
            get => Items[i];
            set => Items[i] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    /// <summary>An IL2CPP delegate, made from a managed one and combined with +.</summary>
    public sealed class Action<T1, T2>
    {
        private readonly System.Action<T1, T2> _d;
        private Action(System.Action<T1, T2> d) { _d = d; }

        public static implicit operator Action<T1, T2>(System.Action<T1, T2> d) => d == null ? null : new Action<T1, T2>(d);

        public static Action<T1, T2> operator +(Action<T1, T2> a, Action<T1, T2> b) =>
            a == null ? b : b == null ? a : new Action<T1, T2>(a._d + b._d);

        public void Invoke(T1 a, T2 b) => _d(a, b);
    }
}
