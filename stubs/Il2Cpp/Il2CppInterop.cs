// Stand-in for Il2CppInterop.Runtime: the object base, class injection and the interop arrays (plain managed wrappers).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public class ObjectCollectedException : Exception
    {
        public ObjectCollectedException(string message) : base(message)
        {
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // No IL2CPP heap here: the engine stand-in sets this when it destroys the object.
        public bool WasCollected { get; protected set; }

        /// <summary>
        /// This is a plain managed cast of this same object, throwing on a mismatch;
        /// Il2CppInterop's Cast checks the IL2CPP class and wraps the native object in a new T.
        /// </summary>
        public T Cast<T>() where T : class
        {
            T result = this as T;
            if (result == null)
            {
                throw new InvalidCastException("Can't cast object of type " + GetType().Name + " to type " + typeof(T).Name);
            }
            return result;
        }

        public T TryCast<T>() where T : class
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new HashSet<Type>();

        /// <summary>
        /// This only records the type in a set, whereas Il2CppInterop builds a native IL2CPP class
        /// for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (s_registered)
            {
                s_registered.Add(typeof(T));
            }
        }

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class
        {
            lock (s_registered)
            {
                return s_registered.Contains(typeof(T));
            }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] m_items;

        protected Il2CppArrayBase(T[] items)
        {
            m_items = items ?? new T[0];
        }

        public int Length => m_items.Length;

        public T this[int index]
        {
            get => m_items[index];
            set => m_items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.m_items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size])
        {
        }

        public Il2CppStructArray(T[] items) : base(items)
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size])
        {
        }

        public Il2CppReferenceArray(T[] items) : base(items)
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}
