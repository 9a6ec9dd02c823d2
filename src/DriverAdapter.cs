/*
 * Exposes the driver's metadata queries to callers, possibly across a native interop boundary, as
 * static methods. The queries cover images and assemblies, classes, methods, fields, custom
 * attributes, exception handlers, bytecode and source-line mappings. Each public method fetches
 * the driver through Driver.GetDriver() and forwards its arguments unchanged, so entities are
 * named by the integer indices the driver hands out and takes back. Most array-valued queries come
 * in pairs: a Number, Count or Length method returns how many items there are, and a fill method
 * copies them into a caller-supplied buffer whose length the interop marshaler reads from the
 * ElemCnt argument. A null array from the driver reads as zero items in both halves of a pair.
 */
using Common;

using System.Runtime.InteropServices;


namespace CSharpImpl
{
    /// <summary>
    /// Keeps no query results of its own: every call asks the driver again. Two calls, such as a
    /// count followed by a fill, agree only if the driver gives the same answer both times.
    /// </summary>
    class DriverAdapter
    {
        private static DriverAdapter _instance;
        /// <summary>
        /// Private, so no code outside the class can create an instance; callers reach everything
        /// through the static members.
        /// </summary>
        private DriverAdapter()
        {
        }

        static DriverAdapter()
        {
        }

        private static DriverAdapter getInstance()
        {
            if (DriverAdapter._instance == null)
            {
                DriverAdapter._instance = new DriverAdapter();
            }
            return DriverAdapter._instance;
        }

        private static void InvalidateDriver()
        {
        }

        /// <summary>
        /// The adapter holds no cache itself, so forwarding to the driver is the whole of this
        /// call.
        /// </summary>
        public static void ClearCaches()
        {
            Driver driver = Driver.GetDriver();
            driver.ClearCaches();
        }

        /// <summary>
        /// The body never reads ElemCnt. For a call from native code, the [In] marshaling uses it
        /// as the length of sourceFiles, because SizeParamIndex = 1 is the zero-based position of
        /// ElemCnt, so it has to match the number of strings passed. The array as marshaled goes to
        /// the driver for class cls.
        /// </summary>
        public static void RegisterClassSourceFiles(int cls, int ElemCnt, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] sourceFiles)
        {
            Driver driver = Driver.GetDriver();
            driver.RegisterClassSourceFiles(cls, sourceFiles);
        }

        /// <summary>
        /// Returns whatever string the driver gives for asmIndex, including null, with no check
        /// here.
        /// </summary>
        public static string GetPdbPath(int asmIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.GetPdbPath(asmIndex);
        }

        /// <summary>
        /// Fill half of the pair with ClassGetSourceFilesNumber. Each string the driver returns is
        /// copied to the same slot in result, and ElemCnt is not consulted, so result needs at
        /// least as many slots as that count. For example, with three files, slots 0 to 2 are
        /// written and 3 is returned. When the driver returns null, result is left as it was and 0
        /// comes back.
        /// </summary>
        public static int ClassGetSourceFiles(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] result)
        {
            Driver driver = Driver.GetDriver();
            string[] sourceFiles = driver.ClassGetSourceFiles(clsIndex);
            if (sourceFiles != null)
            {
                for (int i = 0; i < sourceFiles.Length; i++)
                {
                    result[i] = sourceFiles[i];
                }
                return sourceFiles.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half: runs the same driver query and returns only its length, which is the size to
        /// allocate for ClassGetSourceFiles.
        /// </summary>
        public static int ClassGetSourceFilesNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            string[] sourceFiles = driver.ClassGetSourceFiles(clsIndex);
            if (sourceFiles != null)
            {
                return sourceFiles.Length;
            }
            return 0;
        }

        /// <summary>
        /// Pass-through: the int the driver reports for clsIndex comes back unchecked.
        /// </summary>
        public static int ClassGetStaticCtor(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassGetStaticCtor(clsIndex);
        }

        /// <summary>
        /// Attribute queries from here to AttributeNamedArgumentName are pass-throughs keyed by
        /// attIndex. Positional arguments are addressed by argIndex in the range given by
        /// AttributeArgumentCount, and named ones by the range from AttributeNamedArgumentCount. No
        /// bounds check is done here, so an out-of-range argIndex reaches the driver as is.
        /// </summary>
        public static int AttributeGetType(int attIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeGetType(attIndex);
        }

        public static int AttributeArgumentCount(int attIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeArgumentCount(attIndex);
        }

        public static int AttributeArgumentType(int attIndex, int argIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeArgumentType(attIndex, argIndex);
        }

        /// <summary>
        /// The value always travels as a string. Its type is a separate query through
        /// AttributeArgumentType with the same pair of indices.
        /// </summary>
        public static string AttributeArgumentValue(int attIndex, int argIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeArgumentValue(attIndex, argIndex);
        }

        public static int AttributeNamedArgumentCount(int attIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeNamedArgumentCount(attIndex);
        }

        public static int AttributeNamedArgumentType(int attIndex, int argIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeNamedArgumentType(attIndex, argIndex);
        }

        public static string AttributeNamedArgumentValue(int attIndex, int argIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeNamedArgumentValue(attIndex, argIndex);
        }

        /// <summary>
        /// Named arguments carry a name as well as a type and value, and all three are fetched with
        /// the same (attIndex, argIndex) pair.
        /// </summary>
        public static string AttributeNamedArgumentName(int attIndex, int argIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.AttributeNamedArgumentName(attIndex, argIndex);
        }

        /// <summary>
        /// Count half for the attributes on one parameter of methodIndex. The count and the fill
        /// both send the same (methodIndex, parameter) pair to the driver.
        /// </summary>
        public static int MethodGetCustomParameterAttributesNumber(int methodIndex, int parameter)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.MethodGetCustomParameterAttributes(methodIndex, parameter);
            if (atts != null)
            {
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// ElemCnt is the third parameter here, so SizeParamIndex is 2 rather than the 1 used by
        /// the other fill methods. Reordering the parameters would make the marshaler read the
        /// array length from the wrong argument unless this index changes with them.
        /// </summary>
        public static int MethodGetCustomParameterAttributes(int methodIndex, int parameter, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.MethodGetCustomParameterAttributes(methodIndex, parameter);
            if (atts != null)
            {
                for (int i = 0; i < atts.Length; i++)
                {
                    result[i] = atts[i];
                }
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for method-level attributes, pairing with MethodGetCustomAttributes below.
        /// </summary>
        public static int MethodGetCustomAttributesNumber(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.MethodGetCustomAttributes(methodIndex);
            if (atts != null)
            {
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// Same copy pattern: result needs room for as many entries as
        /// MethodGetCustomAttributesNumber reported, and the return value says how many slots were
        /// written.
        /// </summary>
        public static int MethodGetCustomAttributes(int methodIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.MethodGetCustomAttributes(methodIndex);
            if (atts != null)
            {
                for (int i = 0; i < atts.Length; i++)
                {
                    result[i] = atts[i];
                }
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for field attributes, pairing with FieldGetCustomAttributes.
        /// </summary>
        public static int FieldGetCustomAttributesNumber(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.FieldGetCustomAttributes(fieldIndex);
            if (atts != null)
            {
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// result must hold every index driver.FieldGetCustomAttributes returns for fieldIndex; on
        /// null, nothing is written and 0 is returned.
        /// </summary>
        public static int FieldGetCustomAttributes(int fieldIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.FieldGetCustomAttributes(fieldIndex);
            if (atts != null)
            {
                for (int i = 0; i < atts.Length; i++)
                {
                    result[i] = atts[i];
                }
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for class attributes, pairing with ClassGetCustomAttributes.
        /// </summary>
        public static int ClassGetCustomAttributesNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.ClassGetCustomAttributes(clsIndex);
            if (atts != null)
            {
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// Copies every class attribute index into result in driver order and returns how many were
        /// copied.
        /// </summary>
        public static int ClassGetCustomAttributes(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] atts = driver.ClassGetCustomAttributes(clsIndex);
            if (atts != null)
            {
                for (int i = 0; i < atts.Length; i++)
                {
                    result[i] = atts[i];
                }
                return atts.Length;
            }
            return 0;
        }

        /// <summary>
        /// FindImage is keyed by a file path and GetImage by an assembly name; both return the
        /// driver's int for that key unchanged.
        /// </summary>
        public static int FindImage(string imagePath)
        {
            Driver driver = Driver.GetDriver();
            return driver.FindImage(imagePath);
        }

        public static int GetImage(string assemblyName)
        {
            Driver driver = Driver.GetDriver();
            return driver.GetImage(assemblyName);
        }

        /// <summary>
        /// Per-method scalar pass-throughs: the driver's values are returned without checks or
        /// conversion.
        /// </summary>
        public static int MethodGetMaxStackHeight(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetMaxStackHeight(index);
        }

        /// <summary>
        /// Image-level pass-throughs keyed by the image index.
        /// </summary>
        public static string ImageGetAssemblyName(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.ImageGetAssemblyName(index);
        }

        public static int ImageGetNumberOfClasses(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.ImageGetNumberOfClasses(index);
        }

        /// <summary>
        /// String-array fill for referenced assemblies. result needs at least
        /// ImageGetRefrencedAssambliesNumber slots, because each name is written to its own index
        /// before the count is returned.
        /// </summary>
        public static int ImageGetRefrencedAssamblies(int asmIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] result)
        {
            Driver driver = Driver.GetDriver();
            string[] assemblyRefs = driver.ImageGetRefrencedAssamblies(asmIndex);
            if (assemblyRefs != null)
            {
                for (int i = 0; i < assemblyRefs.Length; i++)
                {
                    result[i] = assemblyRefs[i];
                }
                return assemblyRefs.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for the referenced-assemblies list above; null from the driver reads as 0.
        /// </summary>
        public static int ImageGetRefrencedAssambliesNumber(int asmIndex)
        {
            Driver driver = Driver.GetDriver();
            string[] assemblyRefs = driver.ImageGetRefrencedAssamblies(asmIndex);
            if (assemblyRefs != null)
            {
                return assemblyRefs.Length;
            }
            return 0;
        }

        /// <summary>
        /// Looks up the file name for a code offset inside methodIndex. Offsets and line numbers
        /// travel as ulong in this method and in the two that follow.
        /// </summary>
        public static string MethodGetSourceFileName(int methodIndex, ulong offset)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetSourceFileName(methodIndex, offset);
        }

        /// <summary>
        /// Hands the driver a span of code, given as a start offset plus a length, together with
        /// the file name and line number it maps to. The lookups above and below take single
        /// offsets within methodIndex.
        /// </summary>
        public static void RegisterLineMappings(int methodIndex, ulong offsetStart, ulong offsetLength, string fileName, ulong lineNumber)
        {
            Driver driver = Driver.GetDriver();
            driver.RegisterLineMappings(methodIndex, offsetStart, offsetLength, fileName, lineNumber);
        }

        /// <summary>
        /// Line-number counterpart of MethodGetSourceFileName, taking the same (methodIndex,
        /// offset) pair.
        /// </summary>
        public static ulong MethodGetLineNumber(int methodIndex, ulong offset)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetLineNumber(methodIndex, offset);
        }

        public static bool MethodIsNative(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsNative(index);
        }

        public static int MethodGetMaxLocals(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetMaxLocals(index);
        }

        /// <summary>
        /// Forwards to driver.NumberOfClasses, a separate driver call from the one
        /// ImageGetNumberOfClasses uses.
        /// </summary>
        public static int NumberOfClasses(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.NumberOfClasses(index);
        }

        /// <summary>
        /// Copies every class index driver.ImageAllClasses returns for asmIndex. No other method in
        /// this class runs that query, so the buffer size has to come from some other count the
        /// caller holds.
        /// </summary>
        public static int ImageAllClasses(int asmIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] allClasses = driver.ImageAllClasses(asmIndex);
            if (allClasses != null)
            {
                for (int i = 0; i < allClasses.Length; i++)
                {
                    result[i] = allClasses[i];
                }
                return allClasses.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for declared interfaces, pairing with ClassGetDeclaredInterfaces.
        /// </summary>
        public static int ClassGetDeclaredInterfacesNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] interfaces = driver.ClassGetDeclaredInterfaces(clsIndex);
            if (interfaces != null)
            {
                return interfaces.Length;
            }
            return 0;
        }

        /// <summary>
        /// Writes interface indices into result in driver order and returns how many were written.
        /// </summary>
        public static int ClassGetDeclaredInterfaces(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] interfaces = driver.ClassGetDeclaredInterfaces(clsIndex);
            if (interfaces != null)
            {
                for (int i = 0; i < interfaces.Length; i++)
                {
                    result[i] = interfaces[i];
                }
                return interfaces.Length;
            }
            return 0;
        }

        /// <summary>
        /// Fill half for declared static methods. result needs ClassGetDeclaredStaticMethodsNumber
        /// slots.
        /// </summary>
        public static int ClassGetDeclaredStaticMethods(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] declaredStaticMethods = driver.ClassGetDeclaredStaticMethods(clsIndex);
            if (declaredStaticMethods != null)
            {
                for (int i = 0; i < declaredStaticMethods.Length; i++)
                {
                    result[i] = declaredStaticMethods[i];
                }
                return declaredStaticMethods.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for the static-method list; both halves send clsIndex to the same driver
        /// query.
        /// </summary>
        public static int ClassGetDeclaredStaticMethodsNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] declaredStaticMethods = driver.ClassGetDeclaredStaticMethods(clsIndex);
            if (declaredStaticMethods != null)
            {
                return declaredStaticMethods.Length;
            }
            return 0;
        }

        /// <summary>
        /// Fill half for declared instance methods, sized from
        /// ClassGetDeclaredInstanceMethodsNumber.
        /// </summary>
        public static int ClassGetDeclaredInstanceMethods(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] declaredInstanceMethods = driver.ClassGetDeclaredInstanceMethods(clsIndex);
            if (declaredInstanceMethods != null)
            {
                for (int i = 0; i < declaredInstanceMethods.Length; i++)
                {
                    result[i] = declaredInstanceMethods[i];
                }
                return declaredInstanceMethods.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for the instance-method list.
        /// </summary>
        public static int ClassGetDeclaredInstanceMethodsNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] declaredInstanceMethods = driver.ClassGetDeclaredInstanceMethods(clsIndex);
            if (declaredInstanceMethods != null)
            {
                return declaredInstanceMethods.Length;
            }
            return 0;
        }

        /// <summary>
        /// Field flag pass-throughs: each returns the driver's bool for fieldIndex.
        /// </summary>
        public static bool FieldIsPublic(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldIsPublic(fieldIndex);
        }

        public static bool FieldIsProtected(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldIsProtected(fieldIndex);
        }

        public static bool FieldIsFinal(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldIsFinal(fieldIndex);
        }

        /// <summary>
        /// Count half for declared static fields, pairing with ClassGetDeclaredStaticFields.
        /// </summary>
        public static int ClassGetDeclaredStaticFieldsNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] fields = driver.ClassGetDeclaredStaticFields(clsIndex);
            if (fields != null)
            {
                return fields.Length;
            }
            return 0;
        }

        /// <summary>
        /// Copies static field indices into result and returns how many there were; null gives 0
        /// and writes nothing.
        /// </summary>
        public static int ClassGetDeclaredStaticFields(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] fields = driver.ClassGetDeclaredStaticFields(clsIndex);
            if (fields != null)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    result[i] = fields[i];
                }
                return fields.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for declared instance fields.
        /// </summary>
        public static int ClassGetDeclaredInstanceFieldsNumber(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            int[] declaredInstanceFields = driver.ClassGetDeclaredInstanceFields(clsIndex);
            if (declaredInstanceFields != null)
            {
                return declaredInstanceFields.Length;
            }
            return 0;
        }

        /// <summary>
        /// Fill half for declared instance fields, sized from ClassGetDeclaredInstanceFieldsNumber.
        /// </summary>
        public static int ClassGetDeclaredInstanceFields(int clsIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] result)
        {
            Driver driver = Driver.GetDriver();
            int[] declaredInstanceFields = driver.ClassGetDeclaredInstanceFields(clsIndex);
            if (declaredInstanceFields != null)
            {
                for (int i = 0; i < declaredInstanceFields.Length; i++)
                {
                    result[i] = declaredInstanceFields[i];
                }
                return declaredInstanceFields.Length;
            }
            return 0;
        }

        /// <summary>
        /// Class navigation pass-throughs: the parent and the owning image are returned as the
        /// driver's ints.
        /// </summary>
        public static int ClassGetParent(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassGetParent(clsIndex);
        }

        public static int ClassGetImage(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassGetImage(clsIndex);
        }

        /// <summary>
        /// Resolves a class by asmIndex, clsName and pkgName together; all three are forwarded as
        /// given.
        /// </summary>
        public static int FindClass(int asmIndex, string clsName, string pkgName)
        {
            Driver driver = Driver.GetDriver();
            return driver.FindClass(asmIndex, clsName, pkgName);
        }

        /// <summary>
        /// Method flag and signature pass-throughs follow, each keyed by methodIndex alone.
        /// </summary>
        public static bool MethodIsClassConstructor(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsClassConstructor(methodIndex);
        }

        public static int MethodGetReturnType(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetReturnType(methodIndex);
        }

        public static int MethodGetNumberOfParameters(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetNumberOfParameters(methodIndex);
        }

        public static string MethodGetName(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetName(methodIndex);
        }

        public static bool MethodIsSynchronized(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsSynchronized(methodIndex);
        }

        /// <summary>
        /// Class name and class-kind predicates, each returning the driver's answer for clsIndex.
        /// </summary>
        public static string ClassGetName(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassGetName(clsIndex);
        }

        public static bool ClassIsPublic(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsPublic(clsIndex);
        }

        public static bool ClassIsPrimitive(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsPrimitive(clsIndex);
        }

        public static bool ClassIsReference(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsReference(clsIndex);
        }

        public static bool ClassIsWith(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsWith(clsIndex);
        }

        public static bool ClassIsTypeVar(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsTypeVar(clsIndex);
        }

        public static bool ClassIsAbstract(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsAbstract(clsIndex);
        }

        public static bool ClassIsInterface(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsInterface(clsIndex);
        }

        public static bool ClassIsArray(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsArray(clsIndex);
        }

        public static bool ClassIsPointer(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsPointer(clsIndex);
        }

        /// <summary>
        /// Byte-for-byte copy of the method body into result. Size result from
        /// MethodGetBytecodeLength: for a 12-byte body, slots 0 to 11 are written and 12 is
        /// returned.
        /// </summary>
        public static int MethodGetBytecode(int methodIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] result)
        {
            Driver driver = Driver.GetDriver();
            byte[] bytecode = driver.MethodGetBytecode(methodIndex);
            if (bytecode != null)
            {
                for (int i = 0; i < bytecode.Length; i++)
                {
                    result[i] = bytecode[i];
                }
                return bytecode.Length;
            }
            return 0;
        }

        /// <summary>
        /// Length half for MethodGetBytecode; a null body counts as 0 bytes.
        /// </summary>
        public static int MethodGetBytecodeLength(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            byte[] bytecode = driver.MethodGetBytecode(methodIndex);
            if (bytecode != null)
            {
                return bytecode.Length;
            }
            return 0;
        }

        /// <summary>
        /// More method flag pass-throughs keyed by methodIndex.
        /// </summary>
        public static bool MethodIsStatic(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsStatic(methodIndex);
        }

        public static bool MethodIsPrivate(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsPrivate(methodIndex);
        }

        public static bool MethodIsInit(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsInit(methodIndex);
        }

        public static bool MethodIsFinal(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsFinal(methodIndex);
        }

        public static bool MethodIsAbstract(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsAbstract(methodIndex);
        }

        public static bool MethodIsPublic(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodIsPublic(methodIndex);
        }

        /// <summary>
        /// Returns the driver's int for the element of the array class given by arrayClsIndex.
        /// </summary>
        public static int ArrayGetElement(int arrayClsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ArrayGetElement(arrayClsIndex);
        }

        /// <summary>
        /// Pass-through of the driver's header size for methodIndex.
        /// </summary>
        public static int MethodGetHeaderSize(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetHeaderSize(methodIndex);
        }

        /// <summary>
        /// Spreads each exception entry across seven parallel out arrays, and the marshaler sizes
        /// every one of them from ElemCnt. Entry i lands at index i in each array: with two
        /// entries, handlerKind[1], catchTypeToken[1] and on through handlerLength[1] all describe
        /// the second entry. All seven arrays need at least MethodGetHandlersCount slots.
        /// handlerKind is the only string column.
        /// </summary>
        public static int MethodGetHandlers(int methodIndex, int ElemCnt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] string[] handlerKind, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] catchTypeToken, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] tryStart, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] tryLength, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] filterStart, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] handlerStart, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] handlerLength)
        {
            Driver driver = Driver.GetDriver();
            ExceptionEntry[] exceptions = driver.MethodGetHandlers(methodIndex);
            if (exceptions != null)
            {
                for (int i = 0; i < exceptions.Length; i++)
                {
                    handlerKind[i] = exceptions[i].HandlerKind;
                    catchTypeToken[i] = exceptions[i].CatchTypeToken;
                    tryStart[i] = exceptions[i].TryStart;
                    tryLength[i] = exceptions[i].TryLength;
                    filterStart[i] = exceptions[i].FilterStart;
                    handlerStart[i] = exceptions[i].HandlerStart;
                    handlerLength[i] = exceptions[i].HandlerLength;
                }
                return exceptions.Length;
            }
            return 0;
        }

        /// <summary>
        /// Count half for MethodGetHandlers; a null entry list reads as 0.
        /// </summary>
        public static int MethodGetHandlersCount(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            ExceptionEntry[] exceptions = driver.MethodGetHandlers(methodIndex);
            if (exceptions != null)
            {
                return exceptions.Length;
            }
            return 0;
        }

        /// <summary>
        /// Parameter type lookup by position; paramIndex is forwarded without a range check against
        /// MethodGetNumberOfParameters.
        /// </summary>
        public static int MethodGetParameterType(int methodIndex, int paramIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetParameterType(methodIndex, paramIndex);
        }

        public static string PrimitiveGetName(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.PrimitiveGetName(index);
        }

        /// <summary>
        /// WithGetParam, WithGetNumParams and WithGetBase are pass-throughs keyed by the class
        /// index, and paramIndex here is not checked against WithGetNumParams.
        /// </summary>
        public static int WithGetParam(int clsIndex, int paramIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.WithGetParam(clsIndex, paramIndex);
        }

        /// <summary>
        /// Returns the driver's int for the referrent of clsIndex; PointerGetReferrent further down
        /// does the same for pointer classes.
        /// </summary>
        public static int RefGetReferrent(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.RefGetReferrent(clsIndex);
        }

        /// <summary>
        /// The Resolve*Token methods take a methodIndex with the token, so the driver resolves the
        /// token in the context of that method. Each returns the driver's result unchanged.
        /// </summary>
        public static string ResolveStringToken(int methodIndex, int token)
        {
            Driver driver = Driver.GetDriver();
            return driver.ResolveStringToken(methodIndex, token);
        }

        public static int WithGetNumParams(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.WithGetNumParams(clsIndex);
        }

        public static int MethodGetDeclaringClass(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetDeclaringClass(methodIndex);
        }

        public static int ResolveMethodToken(int methodIndex, int token)
        {
            Driver driver = Driver.GetDriver();
            return driver.ResolveMethodToken(methodIndex, token);
        }

        public static int ResolveFieldToken(int methodIndex, int token)
        {
            Driver driver = Driver.GetDriver();
            return driver.ResolveFieldToken(methodIndex, token);
        }

        /// <summary>
        /// Field pass-throughs follow: static flag, type, declaring class and name, each keyed by
        /// fieldIndex.
        /// </summary>
        public static bool FieldIsStatic(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldIsStatic(fieldIndex);
        }

        public static int FieldGetType(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldGetType(fieldIndex);
        }

        public static int FieldDeclaringClass(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldDeclaringClass(fieldIndex);
        }

        public static bool ClassIsValueType(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.ClassIsValueType(clsIndex);
        }

        /// <summary>
        /// Local variable type by position within methodIndex; localIndex is forwarded without a
        /// range check against MethodGetMaxLocals.
        /// </summary>
        public static int MethodGetLocalVariableType(int methodIndex, int localIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetLocalVariableType(methodIndex, localIndex);
        }

        /// <summary>
        /// Returns the driver's access mask for methodIndex as a plain int.
        /// </summary>
        public static int MethodGetAccessMask(int methodIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodGetAccessMask(methodIndex);
        }

        public static string FieldGetName(int fieldIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.FieldGetName(fieldIndex);
        }

        public static int ResolveTypeToken(int methodIndex, int token)
        {
            Driver driver = Driver.GetDriver();
            return driver.ResolveTypeToken(methodIndex, token);
        }

        /// <summary>
        /// Base of the class given by index, as the driver reports it.
        /// </summary>
        public static int WithGetBase(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.WithGetBase(index);
        }

        /// <summary>
        /// Pointer counterpart of RefGetReferrent, forwarded the same way.
        /// </summary>
        public static int PointerGetReferrent(int clsIndex)
        {
            Driver driver = Driver.GetDriver();
            return driver.PointerGetReferrent(clsIndex);
        }

        /// <summary>
        /// Returns the driver's count of out parameters for the method at index.
        /// </summary>
        public static int MethodNumberOfOutParameters(int index)
        {
            Driver driver = Driver.GetDriver();
            return driver.MethodNumberOfOutParameters(index);
        }
    }
}
