// Stand-in for the Il2CppSystem interop types the code names (Object, Delegate, Exception, Collections.Generic.List).
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }

    public class Delegate : Object
    {
    }

    public class Exception : Object
    {
        public virtual string Message { get; }

        public Exception()
        {
        }

        public Exception(string message)
        {
            Message = message;
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This is backed by a managed list with only these members, unlike Il2CppSystem's List, whose
    /// items live in IL2CPP memory.
    /// </summary>
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> m_items = new System.Collections.Generic.List<T>();

        public int Count => m_items.Count;

        public T this[int index]
        {
            get => m_items[index];
            set => m_items[index] = value;
        }

        public void Add(T item) => m_items.Add(item);

        public bool Contains(T item) => m_items.Contains(item);

        public bool Remove(T item) => m_items.Remove(item);

        public void RemoveAt(int index) => m_items.RemoveAt(index);

        public void Clear() => m_items.Clear();

        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
    }
}
