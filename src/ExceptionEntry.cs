/*
 * One exception handling clause of a method body, as Driver.MethodGetHandlers reports it: the
 * handler kind, the catch type token, and the try, filter and handler offsets.
 */
namespace Common {
    using System;

    /// <summary>
    /// Immutable: every value is set once by the constructor and only read back through the
    /// getters.
    /// </summary>
    public class ExceptionEntry {
        private readonly String handlerKind;
        /// <summary>
        /// The offsets are IL byte offsets into the method body; the tests show -1 in filterStart
        /// for clauses that have no filter, and -1 in catchTypeToken for a finally clause, which
        /// names no catch type.
        /// </summary>
        private readonly int catchTypeToken, tryStart, tryLength, filterStart, handlerStart, handlerLength;

        /// <summary>
        /// Stores the arguments as given, with no checks, in the same order as the fields they
        /// fill.
        /// </summary>
        public ExceptionEntry(String handlerKind, int catchTypeToken, int tryStart, int tryLength, int filterStart, int handlerStart, int handlerLength) {
            this.handlerKind = handlerKind;
            this.catchTypeToken = catchTypeToken;
            this.tryStart = tryStart;
            this.tryLength = tryLength;
            this.filterStart = filterStart;
            this.handlerStart = handlerStart;
            this.handlerLength = handlerLength;
        }

        /// <summary>
        /// The kind strings the tests see are CATCH and FINALLY.
        /// </summary>
        public String HandlerKind {
            get {
                return this.handlerKind;
            }
        }

        public int CatchTypeToken {
            get {
                return this.catchTypeToken;
            }
        }

        public int TryStart {
            get {
                return this.tryStart;
            }
        }

        public int TryLength {
            get {
                return this.tryLength;
            }
        }

        public int FilterStart {
            get {
                return this.filterStart;
            }
        }

        public int HandlerStart {
            get {
                return this.handlerStart;
            }
        }

        public int HandlerLength {
            get {
                return this.handlerLength;
            }
        }
    }
}
