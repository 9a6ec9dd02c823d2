/*
 * A growable list of wrappers; the info classes size it up front and join two of them with AddAll.
 */
namespace CSharpImpl {
    using System.Collections.Generic;

    public class Vector<T> : List<T> {
        public Vector(int capacity) : base(capacity) {
        }

        public void AddAll(Vector<T> other) {
            AddRange(other);
        }
    }
}
