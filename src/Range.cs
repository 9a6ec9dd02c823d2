/*
 * Describes an immutable span of unsigned offsets that is compared by value on its start and
 * length.
 */
namespace CSharpImpl {
    using System;

    public class Range : MarshalByRefObject {
        private readonly UInt64 start, length;
        public Range(UInt64 start, UInt64 length) {
            this.start = start;
            this.length = length;
        }
        public UInt64 Start {
            get {
                return this.start;
            }
        }
        public UInt64 Length {
            get {
                return this.length;
            }
        }
        /// <summary>
        /// Subtracting start instead of adding length avoids overflow near UInt64.MaxValue; with
        /// start 10 and length 5, offset 14 gives 4 &lt; 5 and is inside, offset 15 gives 5 and is
        /// outside, and a zero length contains nothing.
        /// </summary>
        public Boolean Contains(UInt64 offset) {
            return offset >= this.start && offset - this.start < this.length;
        }

        public override int GetHashCode() {
            // Equal ranges hash alike because the hash uses only the two fields that Equals
            // compares; start 3 and length 2 give 6 + 8 = 14.
            return (int)(start*2 + length*4);
        }
        public override bool Equals(Object obj) {
            if (obj is Range) {
                var other = obj as Range;
                return other.start == start && other.length == length;
            }
            return false;
        }
    }
}
