/*
 * One test for each job that DriverAdapter offers a native host, run against the sample types in
 * this assembly, which the driver loads from this assembly's own path. The driver is one per
 * process and not safe for threads, so the tests run one at a time and assert only on handles
 * they got themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CSharpImpl;
using Samples;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSharpImpl.Tests {
    /// <summary>
    /// Every handle is a plain int that the driver hands out once per item and keeps for the life
    /// of the process, so tests can compare handles with Assert.Equal and get the same handle from
    /// separate lookups.
    /// </summary>
    public class DriverAdapterTests {
        /// <summary>
        /// The sample types are compiled into this test assembly, so its own file is the image that
        /// the driver loads.
        /// </summary>
        private static readonly string SamplePath = typeof(Circle).Assembly.Location;
        // Registered before any test runs, so Marks.Mark is the method that gets handle 0.
        private static readonly int FirstMethod =
            Read<int>(SampleClass("Marks"), DriverAdapter.ClassGetDeclaredStaticMethodsNumber, DriverAdapter.ClassGetDeclaredStaticMethods)[0];

        /// <summary>
        /// Calling this in every test is cheap and consistent, because FindImage returns the
        /// already registered handle for a path it has seen.
        /// </summary>
        private static int Image() {
            return DriverAdapter.FindImage(SamplePath);
        }

        /// <summary>
        /// The namespace is passed separately, with slashes between its parts rather than dots; a
        /// class that is not there gives -1.
        /// </summary>
        private static int SampleClass(string name) {
            return DriverAdapter.FindClass(Image(), name, "Samples");
        }

        /// <summary>
        /// Reads a list the way a host does: asks for the count, sizes the array from it, and
        /// checks that the copy wrote that many entries.
        /// </summary>
        private static T[] Read<T>(int handle, Func<int, int> count, Func<int, int, T[], int> copy) {
            // The count comes first and sizes the array, as a host would size its buffer; a count
            // of zero gives an empty array.
            var result = new T[count(handle)];
            // The copy returns how many entries it wrote, and that must match the count it was
            // sized from.
            Assert.Equal(result.Length, copy(handle, result.Length, result));
            return result;
        }

        /// <summary>
        /// Instance methods come before static ones, so index 0 of the result is an instance method
        /// whenever the class has one.
        /// </summary>
        private static int[] Methods(int cls) {
            return Read<int>(cls, DriverAdapter.ClassGetDeclaredInstanceMethodsNumber, DriverAdapter.ClassGetDeclaredInstanceMethods)
                .Concat(Read<int>(cls, DriverAdapter.ClassGetDeclaredStaticMethodsNumber, DriverAdapter.ClassGetDeclaredStaticMethods)).ToArray();
        }

        /// <summary>
        /// Single throws unless exactly one method has the name, so this helper only suits names
        /// that are not overloaded, which holds for the sample classes.
        /// </summary>
        private static int Method(int cls, string name) {
            return Methods(cls).Single(m => DriverAdapter.MethodGetName(m) == name);
        }

        /// <summary>
        /// Looks through instance and static fields together, and throws unless exactly one of them
        /// has the name.
        /// </summary>
        private static int Field(int cls, string name) {
            return Read<int>(cls, DriverAdapter.ClassGetDeclaredInstanceFieldsNumber, DriverAdapter.ClassGetDeclaredInstanceFields)
                .Concat(Read<int>(cls, DriverAdapter.ClassGetDeclaredStaticFieldsNumber, DriverAdapter.ClassGetDeclaredStaticFields))
                .Single(f => DriverAdapter.FieldGetName(f) == name);
        }

        /// <summary>
        /// ClassGetName gives the namespace and the type name joined by slashes, such as
        /// Samples/Circle.
        /// </summary>
        private static string[] Names(int[] classes) {
            return classes.Select(DriverAdapter.ClassGetName).ToArray();
        }

        [Fact]
        public void FindImageLoadsAndIdentifiesAnImage() {
            int img = Image();
            // Valid image handles are zero or more; -1 marks failure.
            Assert.True(img >= 0);
            // Loading the same path again registers nothing new and returns the first handle.
            Assert.Equal(img, DriverAdapter.FindImage(SamplePath));
            string name = DriverAdapter.ImageGetAssemblyName(img);
            // The assembly name is the full display name, and GetImage maps that name back to the
            // same handle.
            Assert.Equal(typeof(Circle).Assembly.FullName, name);
            Assert.Equal(img, DriverAdapter.GetImage(name));
            // GetTypes counts every type in the assembly, including compiler-generated ones, and
            // both class counts must agree with it.
            int count = typeof(Circle).Assembly.GetTypes().Length;
            Assert.Equal(count, DriverAdapter.ImageGetNumberOfClasses(img));
            Assert.Equal(count, DriverAdapter.NumberOfClasses(img));
            // The PDB path is the assembly path with its extension changed to .pdb; only the
            // string is compared, not whether the file exists.
            Assert.Equal(Path.ChangeExtension(SamplePath, ".pdb"), DriverAdapter.GetPdbPath(img));
        }

        [Fact]
        public void FindImageGivesInvalidHandleForWhatItCannotLoad() {
            int img = Image();
            // Reaching a core library type registers its assembly as a second image.
            int unitType = DriverAdapter.FieldGetType(Field(SampleClass("Circle"), "Unit"));
            // The core library type belongs to a different image from the sample assembly.
            Assert.NotEqual(img, DriverAdapter.ClassGetImage(unitType));
            // A temporary file that holds text, so it exists but is not a loadable assembly.
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not an assembly");
            try {
                Assert.Equal(-1, DriverAdapter.FindImage("/no/such/library.dll"));
                Assert.Equal(-1, DriverAdapter.FindImage(text));
            } finally {
                // Deleted even when an assertion above fails.
                File.Delete(text);
            }
            // The failed loads left the registered sample image and its handle unchanged.
            Assert.Equal(img, Image());
            Assert.Equal(-1, DriverAdapter.GetImage("No.Such.Assembly"));
        }

        [Fact]
        public void ImageAllClassesListsEveryClass() {
            int img = Image();
            var all = new int[DriverAdapter.ImageGetNumberOfClasses(img)];
            // Filled directly rather than through Read, so this also checks the count-then-copy
            // sequence without the helper.
            Assert.Equal(all.Length, DriverAdapter.ImageAllClasses(img, all.Length, all));
            Assert.Contains("Samples/Circle", Names(all));
            // A generic type keeps its backtick and arity in the reported name.
            Assert.Contains("Samples/Shape`1", Names(all));
            // The handle from FindClass is the same one that the image listing reports.
            Assert.Contains(SampleClass("Circle"), all);
        }

        [Fact]
        public void ImageListsItsReferencedAssemblies() {
            var refs = Read<string>(Image(), DriverAdapter.ImageGetRefrencedAssambliesNumber, DriverAdapter.ImageGetRefrencedAssamblies);
            // Same assemblies, in the same order, as reflection reports for the sample assembly.
            Assert.Equal(typeof(Circle).Assembly.GetReferencedAssemblies().Select(a => a.FullName), refs);
            // The sample assembly references the assembly that DriverAdapter lives in.
            Assert.Contains(refs, r => r.StartsWith("CSharpImpl,"));
        }

        [Fact]
        public void FindClassSearchesImagesAndWhatTheyReference() {
            int circle = SampleClass("Circle");
            Assert.Equal("Samples/Circle", DriverAdapter.ClassGetName(circle));
            // A second lookup of the same class gives the handle registered the first time.
            Assert.Equal(circle, SampleClass("Circle"));
            // StringCollection lives only in an assembly that the sample image references.
            int names = DriverAdapter.FindClass(Image(), "StringCollection", "System/Collections/Specialized");
            Assert.Equal("System/Collections/Specialized/StringCollection", DriverAdapter.ClassGetName(names));
            // The class resolves into its own image, the System.Collections.Specialized assembly,
            // which the lookup reached through the sample image's references.
            Assert.StartsWith("System.Collections.Specialized,", DriverAdapter.ImageGetAssemblyName(DriverAdapter.ClassGetImage(names)));
            // There is no Square in the samples, so the lookup fails with -1.
            Assert.Equal(-1, SampleClass("Square"));
        }

        [Fact]
        public void ClassIsDescribed() {
            int circle = SampleClass("Circle");
            int shape = SampleClass("Shape`1");
            Assert.True(DriverAdapter.ClassIsPublic(circle));
            Assert.False(DriverAdapter.ClassIsAbstract(circle));
            Assert.True(DriverAdapter.ClassIsAbstract(shape));
            Assert.False(DriverAdapter.ClassIsValueType(circle));
            // A constructed generic parent is reported as its registered definition.
            Assert.Equal(shape, DriverAdapter.ClassGetParent(circle));
            // Shape declares no base class, so its parent is Object.
            Assert.Equal("System/Object", DriverAdapter.ClassGetName(DriverAdapter.ClassGetParent(shape)));
            Assert.Equal(Image(), DriverAdapter.ClassGetImage(circle));
            int[] interfaces = Read<int>(circle, DriverAdapter.ClassGetDeclaredInterfacesNumber, DriverAdapter.ClassGetDeclaredInterfaces);
            // Only interfaces that Circle itself declares are listed, which here is just
            // IComparable.
            Assert.Equal(new[] { "System/IComparable" }, Names(interfaces));
            Assert.True(DriverAdapter.ClassIsInterface(interfaces[0]));
            Assert.False(DriverAdapter.ClassIsInterface(circle));
        }

        [Fact]
        public void ClassListsItsDeclaredMembers() {
            int circle = SampleClass("Circle");
            var instanceMethods = Read<int>(circle, DriverAdapter.ClassGetDeclaredInstanceMethodsNumber, DriverAdapter.ClassGetDeclaredInstanceMethods);
            // The names are sorted ordinally, so the driver's own order does not matter; ordinal
            // order puts the dot of .ctor (0x2E) first, then the upper-case names, then get_Radius
            // and set_Radius.
            Assert.Equal(new[] { ".ctor", "Area", "CompareTo", "Describe", "get_Radius", "set_Radius" },
                instanceMethods.Select(DriverAdapter.MethodGetName).OrderBy(n => n, StringComparer.Ordinal));
            var staticMethods = Read<int>(circle, DriverAdapter.ClassGetDeclaredStaticMethodsNumber, DriverAdapter.ClassGetDeclaredStaticMethods);
            // The static constructor is not in this list; ClassGetStaticCtor reaches it
            // separately. Ordinal order again puts Lock and Names before getpid.
            Assert.Equal(new[] { "Lock", "Names", "getpid" }, staticMethods.Select(DriverAdapter.MethodGetName).OrderBy(n => n, StringComparer.Ordinal));
            var instanceFields = Read<int>(circle, DriverAdapter.ClassGetDeclaredInstanceFieldsNumber, DriverAdapter.ClassGetDeclaredInstanceFields);
            // The auto-property's compiler-generated backing field counts as a declared instance
            // field, and its leading angle bracket sorts before the letters.
            Assert.Equal(new[] { "<Radius>k__BackingField", "Scale", "counts", "cursor", "marks" },
                instanceFields.Select(DriverAdapter.FieldGetName).OrderBy(n => n, StringComparer.Ordinal));
            var staticFields = Read<int>(circle, DriverAdapter.ClassGetDeclaredStaticFieldsNumber, DriverAdapter.ClassGetDeclaredStaticFields);
            Assert.Equal(new[] { "Unit" }, staticFields.Select(DriverAdapter.FieldGetName));
            int cctor = DriverAdapter.ClassGetStaticCtor(circle);
            Assert.Equal(".cctor", DriverAdapter.MethodGetName(cctor));
            Assert.True(DriverAdapter.MethodIsClassConstructor(cctor));
            // Asking again returns the same method handle.
            Assert.Equal(cctor, DriverAdapter.ClassGetStaticCtor(circle));
            // Shape has no static constructor, so the result is -1.
            Assert.Equal(-1, DriverAdapter.ClassGetStaticCtor(SampleClass("Shape`1")));
        }

        [Fact]
        public void CompositeTypesLeadToTheirParts() {
            int circle = SampleClass("Circle");
            // An int[] field type is an array class whose element type is a separate handle.
            int marks = DriverAdapter.FieldGetType(Field(circle, "marks"));
            Assert.True(DriverAdapter.ClassIsArray(marks));
            int int32 = DriverAdapter.ArrayGetElement(marks);
            Assert.True(DriverAdapter.ClassIsPrimitive(int32));
            Assert.True(DriverAdapter.ClassIsValueType(int32));
            Assert.Equal("System/Int32", DriverAdapter.PrimitiveGetName(int32));
            int cursor = DriverAdapter.FieldGetType(Field(circle, "cursor"));
            Assert.True(DriverAdapter.ClassIsPointer(cursor));
            // The pointer's target is the same Int32 handle as the array element, because each
            // type is registered only once.
            Assert.Equal(int32, DriverAdapter.PointerGetReferrent(cursor));
            // Parameter index 1 is the out int len of Describe, which is a by-reference type.
            int outLen = DriverAdapter.MethodGetParameterType(Method(circle, "Describe"), 1);
            Assert.True(DriverAdapter.ClassIsReference(outLen));
            Assert.Equal(int32, DriverAdapter.RefGetReferrent(outLen));
            int counts = DriverAdapter.FieldGetType(Field(circle, "counts"));
            // Dictionary<string,int> is a constructed generic: its type arguments come back in
            // declaration order, and its base is the open Dictionary`2 definition, which is not
            // itself constructed.
            Assert.True(DriverAdapter.ClassIsWith(counts));
            Assert.Equal(2, DriverAdapter.WithGetNumParams(counts));
            Assert.Equal("System/String", DriverAdapter.ClassGetName(DriverAdapter.WithGetParam(counts, 0)));
            Assert.Equal(int32, DriverAdapter.WithGetParam(counts, 1));
            Assert.Equal("System/Collections/Generic/Dictionary`2", DriverAdapter.ClassGetName(DriverAdapter.WithGetBase(counts)));
            Assert.False(DriverAdapter.ClassIsWith(DriverAdapter.WithGetBase(counts)));
            // Shape<T>.Area returns T, which the driver reports as a type variable rather than as
            // a class.
            int typeVar = DriverAdapter.MethodGetReturnType(Method(SampleClass("Shape`1"), "Area"));
            Assert.True(DriverAdapter.ClassIsTypeVar(typeVar));
            Assert.False(DriverAdapter.ClassIsTypeVar(int32));
        }

        [Fact]
        public void MethodIsDescribed() {
            int circle = SampleClass("Circle");
            int describe = Method(circle, "Describe");
            Assert.Equal(circle, DriverAdapter.MethodGetDeclaringClass(describe));
            Assert.Equal("System/String", DriverAdapter.ClassGetName(DriverAdapter.MethodGetReturnType(describe)));
            Assert.Equal(2, DriverAdapter.MethodGetNumberOfParameters(describe));
            Assert.Equal("System/String", DriverAdapter.ClassGetName(DriverAdapter.MethodGetParameterType(describe, 0)));
            // Describe has two parameters, and only one of them, len, is out.
            Assert.Equal(1, DriverAdapter.MethodNumberOfOutParameters(describe));
            Assert.True(DriverAdapter.MethodIsPublic(describe));
            // The mask is the member-access field of the method attributes: 6 is public here, 1 is
            // private for getpid, and 4 is the protected constructor of the abstract Shape.
            Assert.Equal(6, DriverAdapter.MethodGetAccessMask(describe));
            Assert.False(DriverAdapter.MethodIsStatic(describe) || DriverAdapter.MethodIsPrivate(describe) || DriverAdapter.MethodIsInit(describe)
                || DriverAdapter.MethodIsFinal(describe) || DriverAdapter.MethodIsAbstract(describe) || DriverAdapter.MethodIsNative(describe)
                || DriverAdapter.MethodIsSynchronized(describe) || DriverAdapter.MethodIsClassConstructor(describe));
            int getpid = Method(circle, "getpid");
            // DllImport extern methods count as native.
            Assert.True(DriverAdapter.MethodIsNative(getpid) && DriverAdapter.MethodIsStatic(getpid) && DriverAdapter.MethodIsPrivate(getpid));
            Assert.Equal(1, DriverAdapter.MethodGetAccessMask(getpid));
            // MethodImplOptions.Synchronized makes the method report as synchronized.
            Assert.True(DriverAdapter.MethodIsSynchronized(Method(circle, "Lock")));
            Assert.True(DriverAdapter.MethodIsInit(Method(circle, ".ctor")));
            // CompareTo implements an interface method without being marked virtual, so the C#
            // compiler emits it as virtual and sealed, and the driver reports it as final.
            Assert.True(DriverAdapter.MethodIsFinal(Method(circle, "CompareTo")));
            int area = Method(SampleClass("Shape`1"), "Area");
            // An abstract method is abstract and has no body, but it is not native.
            Assert.True(DriverAdapter.MethodIsAbstract(area));
            Assert.False(DriverAdapter.MethodIsNative(area));
            Assert.Equal(4, DriverAdapter.MethodGetAccessMask(Method(SampleClass("Shape`1"), ".ctor")));
        }

        [Fact]
        public void MethodBodyIsRead() {
            int circle = SampleClass("Circle");
            int describe = Method(circle, "Describe");
            MethodBody body = typeof(Circle).GetMethod("Describe").GetMethodBody();
            // The bytes and stack height are compared with the values that reflection reads from
            // the same body.
            Assert.Equal(body.GetILAsByteArray(), Read<byte>(describe, DriverAdapter.MethodGetBytecodeLength, DriverAdapter.MethodGetBytecode));
            Assert.Equal(body.MaxStackSize, DriverAdapter.MethodGetMaxStackHeight(describe));
            Assert.Equal(body.LocalVariables.Count, DriverAdapter.MethodGetMaxLocals(describe));
            Assert.Equal("System/String", DriverAdapter.ClassGetName(DriverAdapter.MethodGetLocalVariableType(describe, 0)));
            // A local index one past the last local gives -1 rather than throwing.
            Assert.Equal(-1, DriverAdapter.MethodGetLocalVariableType(describe, body.LocalVariables.Count));
            // Describe has locals and exception clauses, so its body has the 12-byte fat header;
            // Lock's empty body fits the 1-byte tiny header.
            Assert.Equal(12, DriverAdapter.MethodGetHeaderSize(describe));
            Assert.Equal(1, DriverAdapter.MethodGetHeaderSize(Method(circle, "Lock")));
            // Tally has no locals, but its code is longer than a tiny header can describe, so it
            // still gets the fat header.
            Assert.Equal(12, DriverAdapter.MethodGetHeaderSize(Method(SampleClass("Marks"), "Tally")));
            int area = Method(SampleClass("Shape`1"), "Area");
            // An abstract method has no body: the header size is -1 and the bytecode is empty.
            Assert.Equal(-1, DriverAdapter.MethodGetHeaderSize(area));
            Assert.Equal(0, DriverAdapter.MethodGetBytecodeLength(area));

            // The arrays are filled in parallel, with index i of each one describing the same
            // clause.
            int n = DriverAdapter.MethodGetHandlersCount(describe);
            var kinds = new string[n];
            var catchTokens = new int[n];
            var tryStarts = new int[n];
            var tryLengths = new int[n];
            var filterStarts = new int[n];
            var handlerStarts = new int[n];
            var handlerLengths = new int[n];
            // Describe has exactly two clauses: the catch and then the finally.
            Assert.Equal(2, DriverAdapter.MethodGetHandlers(describe, n, kinds, catchTokens, tryStarts, tryLengths, filterStarts, handlerStarts, handlerLengths));
            Assert.Equal(new[] { "CATCH", "FINALLY" }, kinds);
            Assert.Equal(typeof(ArgumentException).MetadataToken, catchTokens[0]);
            // A finally clause has no catch type, so its token is -1.
            Assert.Equal(-1, catchTokens[1]);
            // Neither clause has a filter, so both filter starts are -1.
            Assert.Equal(new[] { -1, -1 }, filterStarts);
            // The try and handler offsets and lengths match reflection's clauses, in the same
            // order.
            Assert.Equal(body.ExceptionHandlingClauses.Select(c => new[] { c.TryOffset, c.TryLength, c.HandlerOffset, c.HandlerLength }),
                Enumerable.Range(0, n).Select(i => new[] { tryStarts[i], tryLengths[i], handlerStarts[i], handlerLengths[i] }));
        }

        [Fact]
        public void TokensInMethodBodiesResolve() {
            int circle = SampleClass("Circle");
            int describe = Method(circle, "Describe");
            byte[] il = Read<byte>(describe, DriverAdapter.MethodGetBytecodeLength, DriverAdapter.MethodGetBytecode);
            // ldstr (0x72) takes a user string token, whose top byte is 0x70.
            int ldstr = Enumerable.Range(0, il.Length - 4).First(i => il[i] == 0x72 && il[i + 4] == 0x70);
            // The four bytes after the opcode are read as a little-endian token and resolved
            // within Describe's module.
            Assert.Equal("r=", DriverAdapter.ResolveStringToken(describe, BitConverter.ToInt32(il, ldstr + 1)));
            int unitToken = typeof(Circle).GetField("Unit").MetadataToken;
            int setRadiusToken = typeof(Circle).GetProperty("Radius").GetSetMethod().MetadataToken;
            // These checks confirm that the body really uses both tokens, so the resolutions below
            // are of tokens the method contains.
            Assert.True(ContainsToken(il, unitToken) && ContainsToken(il, setRadiusToken));
            Assert.Equal(Field(circle, "Unit"), DriverAdapter.ResolveFieldToken(describe, unitToken));
            Assert.Equal(Method(circle, "set_Radius"), DriverAdapter.ResolveMethodToken(describe, setRadiusToken));
            // A type token can name the declaring class itself.
            Assert.Equal(circle, DriverAdapter.ResolveTypeToken(describe, typeof(Circle).MetadataToken));
            var kinds = new string[2];
            var catchTokens = new int[2];
            var offsets = new int[2];
            // Only kinds and catch types are needed, so one scratch array takes all five offset
            // outputs and later writes overwrite earlier ones.
            DriverAdapter.MethodGetHandlers(describe, 2, kinds, catchTokens, offsets, offsets, offsets, offsets, offsets);
            // The catch clause's token resolves to the ArgumentException class.
            Assert.Equal("System/ArgumentException", DriverAdapter.ClassGetName(DriverAdapter.ResolveTypeToken(describe, catchTokens[0])));
            // Tokens that resolve to nothing in the module give -1 for methods, fields and types
            // alike.
            Assert.Equal(-1, DriverAdapter.ResolveMethodToken(describe, 0x0600FFFF));
            Assert.Equal(-1, DriverAdapter.ResolveFieldToken(describe, 0x0400FFFF));
            Assert.Equal(-1, DriverAdapter.ResolveTypeToken(describe, 0x0200FFFF));
        }

        /// <summary>
        /// Checks whether the four bytes of the token, in BitConverter's byte order, appear at any
        /// offset in the body.
        /// </summary>
        private static bool ContainsToken(byte[] il, int token) {
            byte[] bytes = BitConverter.GetBytes(token);
            return Enumerable.Range(0, il.Length - 3).Any(i => il.Skip(i).Take(4).SequenceEqual(bytes));
        }

        [Fact]
        public void FieldIsDescribed() {
            int circle = SampleClass("Circle");
            int scale = Field(circle, "Scale");
            // A double field's type is reported as System/Double.
            Assert.Equal("System/Double", DriverAdapter.ClassGetName(DriverAdapter.FieldGetType(scale)));
            Assert.Equal(circle, DriverAdapter.FieldDeclaringClass(scale));
            Assert.True(DriverAdapter.FieldIsPublic(scale));
            Assert.False(DriverAdapter.FieldIsStatic(scale) || DriverAdapter.FieldIsProtected(scale) || DriverAdapter.FieldIsFinal(scale));
            int unit = Field(circle, "Unit");
            // A static readonly field reports as both static and final.
            Assert.True(DriverAdapter.FieldIsStatic(unit) && DriverAdapter.FieldIsFinal(unit));
            // Any field that is neither public nor private counts as protected.
            Assert.True(DriverAdapter.FieldIsProtected(Field(circle, "marks")) && DriverAdapter.FieldIsProtected(Field(circle, "counts")));
            // cursor is private, so it is not counted as protected.
            Assert.False(DriverAdapter.FieldIsProtected(Field(circle, "cursor")));
        }

        /// <summary>
        /// Reads one Tag attribute's type and arguments.
        /// </summary>
        private static void AssertTag(int att, string name, string rank) {
            // Every argument value comes back as a string, so the int rank is compared as text
            // such as "3".
            Assert.Equal("Samples/TagAttribute", DriverAdapter.ClassGetName(DriverAdapter.AttributeGetType(att)));
            Assert.Equal(2, DriverAdapter.AttributeArgumentCount(att));
            // The argument types are those of the attribute constructor's parameters: string, then
            // int.
            Assert.Equal("System/String", DriverAdapter.ClassGetName(DriverAdapter.AttributeArgumentType(att, 0)));
            Assert.Equal("System/Int32", DriverAdapter.ClassGetName(DriverAdapter.AttributeArgumentType(att, 1)));
            Assert.Equal(name, DriverAdapter.AttributeArgumentValue(att, 0));
            Assert.Equal(rank, DriverAdapter.AttributeArgumentValue(att, 1));
        }

        [Fact]
        public void CustomAttributesAreRead() {
            int circle = SampleClass("Circle");
            int[] onClass = Read<int>(circle, DriverAdapter.ClassGetCustomAttributesNumber, DriverAdapter.ClassGetCustomAttributes);
            // Assert.Single also checks that Circle carries exactly one attribute.
            AssertTag(Assert.Single(onClass), "circle", "3");
            Assert.Equal(1, DriverAdapter.AttributeNamedArgumentCount(onClass[0]));
            Assert.Equal("Hidden", DriverAdapter.AttributeNamedArgumentName(onClass[0], 0));
            // The named bool argument comes back as "True", its string form, with type
            // System/Boolean.
            Assert.Equal("True", DriverAdapter.AttributeNamedArgumentValue(onClass[0], 0));
            Assert.Equal("System/Boolean", DriverAdapter.ClassGetName(DriverAdapter.AttributeNamedArgumentType(onClass[0], 0)));
            // An accessor reports its property's attributes.
            int[] onGetter = Read<int>(Method(circle, "get_Radius"), DriverAdapter.MethodGetCustomAttributesNumber, DriverAdapter.MethodGetCustomAttributes);
            AssertTag(Assert.Single(onGetter), "radius", "4");
            // The property's attribute sets no named arguments.
            Assert.Equal(0, DriverAdapter.AttributeNamedArgumentCount(onGetter[0]));
            int scale = Field(circle, "Scale");
            int[] onField = Read<int>(scale, DriverAdapter.FieldGetCustomAttributesNumber, DriverAdapter.FieldGetCustomAttributes);
            AssertTag(Assert.Single(onField), "scale", "1");
            // Reading the same use again gives the same handle.
            Assert.Equal(onField, Read<int>(scale, DriverAdapter.FieldGetCustomAttributesNumber, DriverAdapter.FieldGetCustomAttributes));
            // A method without attributes reports a count of zero.
            Assert.Equal(0, DriverAdapter.MethodGetCustomAttributesNumber(Method(circle, "Area")));
            // One built from its type and positional arguments has no named arguments.
            var built = new AttributeInfo(typeof(TagAttribute), new[] { new AttributeArgumentInfo(typeof(string), "scale"), new AttributeArgumentInfo(typeof(int), "1") });
            // Equals treats the built attribute and the one read by reflection as the same, even
            // though they were made differently.
            Assert.True(built.Equals(new AttributeInfo(typeof(Circle).GetField("Scale").GetCustomAttributesData()[0])));
        }

        [Fact]
        public void FirstParameterAttributesAreRead() {
            int describe = Method(SampleClass("Circle"), "Describe");
            // The second argument is the parameter index, with 0 for prefix.
            int count = DriverAdapter.MethodGetCustomParameterAttributesNumber(describe, 0);
            var onPrefix = new int[count];
            // The return value is how many handles were written into the array.
            Assert.Equal(1, DriverAdapter.MethodGetCustomParameterAttributes(describe, 0, count, onPrefix));
            AssertTag(onPrefix[0], "p", "2");
            // An out parameter carries the Out pseudo-attribute.
            int[] onLen = new int[DriverAdapter.MethodGetCustomParameterAttributesNumber(describe, 1)];
            DriverAdapter.MethodGetCustomParameterAttributes(describe, 1, onLen.Length, onLen);
            Assert.Equal("System/Runtime/InteropServices/OutAttribute", DriverAdapter.ClassGetName(DriverAdapter.AttributeGetType(Assert.Single(onLen))));
            // Describe has only two parameters, so index 2 has no attributes and the count is
            // zero.
            Assert.Equal(0, DriverAdapter.MethodGetCustomParameterAttributesNumber(describe, 2));
            // FirstMethod is Marks.Mark, whose only parameter carries a Tag attribute.
            Assert.Equal(1, DriverAdapter.MethodGetCustomParameterAttributesNumber(FirstMethod, 0));
        }

        [Fact]
        public void LineMappingsMapOffsetsToSourceLines() {
            int area = Method(SampleClass("Circle"), "Area");
            // Each call maps a start offset and a length: 0 and 4 cover offsets 0 to 3, and 4 and
            // 6 cover offsets 4 to 9.
            DriverAdapter.RegisterLineMappings(area, 0, 4, "Samples.cs", 40);
            DriverAdapter.RegisterLineMappings(area, 4, 6, "Samples.cs", 41);
            // The same range is registered again with another file and line, but offset 4 still
            // gives 41 and offset 9 still gives Samples.cs, so the first mapping for a range stays
            // in effect.
            DriverAdapter.RegisterLineMappings(area, 4, 6, "Other.cs", 99);
            Assert.Equal(40UL, DriverAdapter.MethodGetLineNumber(area, 3));
            Assert.Equal(41UL, DriverAdapter.MethodGetLineNumber(area, 4));
            Assert.Equal("Samples.cs", DriverAdapter.MethodGetSourceFileName(area, 9));
            // Offset 10 lies past 4 + 6, so no mapping covers it: the line is INVALID_LINE_NUMBER
            // and the file name is null.
            Assert.Equal(Driver.INVALID_LINE_NUMBER, DriverAdapter.MethodGetLineNumber(area, 10));
            Assert.Null(DriverAdapter.MethodGetSourceFileName(area, 10));
        }

        [Fact]
        public void ClassSourceFilesAreRecorded() {
            int shape = SampleClass("Shape`1");
            var files = new[] { "Shape.cs", "Shape.Area.cs" };
            DriverAdapter.RegisterClassSourceFiles(shape, files.Length, files);
            // The files come back in the order they were registered.
            Assert.Equal(files, Read<string>(shape, DriverAdapter.ClassGetSourceFilesNumber, DriverAdapter.ClassGetSourceFiles));
            // A class that had no files registered reports zero.
            Assert.Equal(0, DriverAdapter.ClassGetSourceFilesNumber(SampleClass("TagAttribute")));
        }

        [Fact]
        public void ClearCachesKeepsHandles() {
            int circle = SampleClass("Circle");
            int[] methods = Methods(circle);
            int[] attributes = Read<int>(circle, DriverAdapter.ClassGetCustomAttributesNumber, DriverAdapter.ClassGetCustomAttributes);
            int setRadiusToken = typeof(Circle).GetProperty("Radius").GetSetMethod().MetadataToken;
            // methods[0] is only the context in which the setter's token is resolved, and the
            // token belongs to the same sample assembly.
            int setRadius = DriverAdapter.ResolveMethodToken(methods[0], setRadiusToken);
            // Clearing the caches must not renumber anything: methods, attributes and resolved
            // tokens all give the same handles afterwards.
            DriverAdapter.ClearCaches();
            Assert.Equal(methods, Methods(circle));
            Assert.Equal(attributes, Read<int>(circle, DriverAdapter.ClassGetCustomAttributesNumber, DriverAdapter.ClassGetCustomAttributes));
            Assert.Equal(setRadius, DriverAdapter.ResolveMethodToken(methods[0], setRadiusToken));
        }
    }
}
