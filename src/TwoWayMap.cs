/*
 * Keeps a one-to-one map between handles or names and wrapper objects, so each side can be looked
 * up from the other. Lookups by wrapper go through the wrappers' own Equals and GetHashCode.
 */
namespace CSharpImpl {
    using System.Collections.Generic;

    public class TwoWayMap<K, V> {
        private readonly Dictionary<K, V> forward = new Dictionary<K, V>();
        private readonly Dictionary<V, K> backward = new Dictionary<V, K>();

        public void Add(K key, V value) {
            forward.Add(key, value);
            backward.Add(value, key);
        }

        public void Add(V value, K key) {
            Add(key, value);
        }

        public V this[K key] {
            get {
                return forward[key];
            }
        }

        public K this[V value] {
            get {
                return backward[value];
            }
        }

        public bool ContainsKey(K key) {
            return forward.ContainsKey(key);
        }

        public bool ContainsKey(V value) {
            return backward.ContainsKey(value);
        }

        public int Count {
            get {
                return forward.Count;
            }
        }

        /// <summary>
        /// Gives the keys of whichever side has type T, such as the handles of a
        /// TwoWayMap&lt;int,ClassInfo&gt; for GetKeys&lt;int&gt;().
        /// </summary>
        public IEnumerable<T> GetKeys<T>() {
            if (typeof(T) == typeof(K)) {
                return (IEnumerable<T>)(object)forward.Keys;
            }
            return (IEnumerable<T>)(object)backward.Keys;
        }
    }
}
