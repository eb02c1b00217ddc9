// Stand-in for Swordfish.NET.Collections' ConcurrentObservableCollection<T>, which no package
// registry serves. A list that worker threads may add to and replace items in while other threads
// read it: changes are locked, and enumeration walks a snapshot. XmlSerializer writes and reads it
// through GetEnumerator and Add, Json.NET through GetEnumerator and the IEnumerable<T> constructor.
using System.Collections;
using System.Collections.Generic;

namespace Swordfish.NET.Collections
{
    public class ConcurrentObservableCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items;

        public ConcurrentObservableCollection()
        {
            items = new List<T>();
        }

        public ConcurrentObservableCollection(IEnumerable<T> collection)
        {
            items = new List<T>(collection);
        }

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        public T this[int index]
        {
            get { lock (items) return items[index]; }
            set { lock (items) items[index] = value; }
        }

        public void Add(T item)
        {
            lock (items) items.Add(item);
        }

        public void Clear()
        {
            lock (items) items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (items) return new List<T>(items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
