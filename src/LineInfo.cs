/*
 * Holds a source file name and line number that are fixed at construction; deriving from
 * MarshalByRefObject lets instances be reached by reference across application domain boundaries.
 */
namespace CSharpImpl {
    using System;
    public class LineInfo : MarshalByRefObject {
        private readonly String fileName;
        private readonly UInt64 lineNumber;
		
        public LineInfo(String fileName, UInt64 lineNumber) {
            this.fileName = fileName;
            this.lineNumber = lineNumber;
        }

        public UInt64 LineNumber {
            get {
                return this.lineNumber;
            }
        }

        public String FileName {
            get {
                return this.fileName;
            }
        }
    }
}
