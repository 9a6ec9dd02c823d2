/*
 * Types that the tests read back through the driver, loaded from this test assembly's own path:
 * a class with a static constructor and fields of each kind, a generic abstract base, a property,
 * a method with try/catch/finally, and attributes with positional and named arguments.
 */
namespace Samples {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [AttributeUsage(AttributeTargets.All)]
    public class TagAttribute : Attribute {
        public TagAttribute(string name, int rank) {
        }

        public bool Hidden { get; set; }
    }

    public static class Marks {
        public static void Mark([Tag("first", 0)] int spot) {
        }

        // Over 64 bytes of IL with a small stack and no locals, so its body needs a fat header.
        public static void Tally() {
            Console.Write(1);
            Console.Write(2);
            Console.Write(3);
            Console.Write(4);
            Console.Write(5);
            Console.Write(6);
            Console.Write(7);
            Console.Write(8);
            Console.Write(9);
            Console.Write(10);
            Console.Write(11);
        }
    }

    public abstract class Shape<T> {
        public abstract T Area();
    }

    [Tag("circle", 3, Hidden = true)]
    public class Circle : Shape<double>, IComparable {
        public static readonly string Unit;
        [Tag("scale", 1)]
        public double Scale;
        protected int[] marks;
        internal Dictionary<string, int> counts;
        private unsafe int* cursor;

        static Circle() {
            Unit = "cm";
        }

        public override double Area() {
            return Scale * Scale * 3;
        }

        [Tag("radius", 4)]
        public int Radius { get; set; }

        public string Describe([Tag("p", 2)] string prefix, out int len) {
            try {
                len = prefix.Length;
                return prefix + "r=" + Unit;
            } catch (ArgumentException) {
                len = -1;
                return null;
            } finally {
                Radius++;
            }
        }

        public int CompareTo(object other) {
            return 0;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Lock() {
        }

        [DllImport("libc")]
        private static extern int getpid();

        // The only use of System.Collections.Specialized, so that assembly is reached only as a
        // reference of this one.
        public static StringCollection Names() {
            return null;
        }
    }
}
