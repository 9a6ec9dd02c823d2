/*
 * Wraps a reflected method or constructor together with the type the caller names as its declarer,
 * and answers questions about its access, flags, parameters, attributes and IL body. Most answers
 * are read fresh from reflection on each call, and only the parameter count is taken once in the
 * constructor. Body-based members call GetMethodBody, which yields null for methods without IL
 * such as abstract ones, so these members differ in what they return for such methods.
 */
namespace CSharpImpl {
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class MethodInfo {
        private readonly System.Reflection.MethodBase method;
        private readonly System.Type declaringClass;
        private readonly Int32 numberOfParameters;
		
        public MethodInfo(System.Reflection.MethodBase method, Type declaringClass) {
            this.method = method;
            // The parameter count is fixed at construction so that NumberOfParameters does not
            // call GetParameters again.
            this.numberOfParameters = method.GetParameters().Length;
            this.declaringClass = declaringClass;
        }
        public override String ToString() {
            return method.ToString();
        }

        public ClassInfo GetLocalVariableType(Int32 localIndex) {
            // An index at or past the local count yields null instead of an exception; with three
            // locals, index 3 returns null.
            var numVars = method.GetMethodBody().LocalVariables.Count;
            if (localIndex >= numVars) {
                return null;
            }
            return new ClassInfo(method.GetMethodBody().LocalVariables[localIndex].LocalType);
        }

        /// <summary>
        /// Equality and hashing use only the wrapped method, so two wrappers built with different
        /// declaring types still compare equal.
        /// </summary>
        public override Boolean Equals(Object obj) {
            if (obj is MethodInfo && ((MethodInfo)obj).method.Equals(this.method)) {
                return true;
            }

            return false;
        }

        public override int GetHashCode() {
            return method.GetHashCode();
        }

        public ClassInfo GetParameterType(Int32 paramIndex) {
            return new ClassInfo(method.GetParameters()[paramIndex].ParameterType);
        }
        
        /// <summary>
        /// Maps the access level to a small code: 1 private, 2 family-and-assembly, 3 assembly, 4
        /// family, 5 family-or-assembly, 6 public, and 0 when none of the checks match.
        /// </summary>
        public Int32 GetAccessMask() {
            var retval = 0;

            if (method.IsPrivate) {
                retval = 1;
            } else if (method.IsFamilyAndAssembly) {
                retval = 2;
            } else if (method.IsAssembly) {
                retval = 3;
            } else if (method.IsFamily) {
                retval = 4;
            } else if (method.IsFamilyOrAssembly) {
                retval = 5;
            } else if (method.IsPublic) {
                retval = 6;
            }

            return retval;
        }

		
        /// <summary>
        /// Returns null rather than an empty vector when the index fails the range check; otherwise
        /// it holds one AttributeInfo for each attribute on that parameter.
        /// </summary>
        public Vector<AttributeInfo> ParameterAttributes(Int32 parameter) {
            Vector<AttributeInfo> res = null;
            if (parameter >= 0 && parameter < method.GetParameters().Length) {
                var attributesData = CustomAttributeData.GetCustomAttributes(method.GetParameters()[parameter]);
                res = new Vector<AttributeInfo>(attributesData.Count);
                foreach (var a in attributesData) {
                    res.Add(new AttributeInfo(a));
                }
            }

            return res;
        }

        public Boolean isSynchronized {
            get {
                // True only when the Synchronized bit is set among the implementation flags,
                // whatever the other flags in the mask are.
                return (method.GetMethodImplementationFlags() & MethodImplAttributes.Synchronized) == MethodImplAttributes.Synchronized;
            }
        }
        public Boolean isClassConstructor {
            get {
                // TypeInitializer is the static constructor of the declaring type passed to the
                // constructor, so this is true only for that exact method and false when the type
                // has no static constructor.
                return this.method.Equals(this.declaringClass.TypeInitializer);
            }
        }

        public Vector<AttributeInfo> Attributes {
            get {
                IList<CustomAttributeData> attributeData;
                // When the lookup finds a property for this method, the property's attributes are
                // reported instead of the accessor's own.
                var prop = new ClassInfo(method.DeclaringType).getPropertyForMethod(method);
                if (prop != null) {
                    attributeData = CustomAttributeData.GetCustomAttributes(prop);
                } else {
                    attributeData = CustomAttributeData.GetCustomAttributes(method);
                }
                var res = new Vector<AttributeInfo>(attributeData.Count);
                foreach (var a in attributeData) {
                    res.Add(new AttributeInfo(a));
                }
                return res;
            }
        }

        public Boolean IsNative {
            get {
                // A method with no IL body that is not abstract counts as native, which covers
                // extern and runtime-implemented methods.
                return method.GetMethodBody() == null && !IsAbstract;
            }
        }

        public Boolean IsStatic {
            get {
                return method.IsStatic;
            }
        }

        public Int32 MaxStackHeight {
            get {
                return method.GetMethodBody().MaxStackSize;
            }
        }

        public Boolean IsPublic {
            get {
                return method.IsPublic;
            }
        }

        public IList<ExceptionHandlingClause> ExceptionEntries {
            get {
                // A method without a body yields a new empty list, so callers can iterate the
                // result without a null check.
                var body = method.GetMethodBody();
                if (body != null) {
                    return body.ExceptionHandlingClauses;
                }
                return new List<ExceptionHandlingClause>(0);
            }
        }

        public Int32 HeaderSize {
            get {
                var body = method.GetMethodBody();
                if (body != null) {
                    // Follows the CIL method header formats: a one-byte tiny header when the code
                    // is under 64 bytes, max stack is at most 8 (a tiny header reads back as 8) and
                    // there are no locals or exception clauses, and a twelve-byte fat header
                    // otherwise. For example, 10 bytes of code with max stack 8, no locals and no
                    // clauses gives 1, and a method without a body gives -1.
                    if (body.GetILAsByteArray().Length < 64 && body.MaxStackSize <= 8 && body.LocalVariables.Count == 0 && body.ExceptionHandlingClauses.Count == 0) {
                        return 1;
                    } else {
                        return 12;
                    }
                }
                return -1;
            }
        }

        public Int32 LocalVariablesCount {
            get {
                return method.GetMethodBody().LocalVariables.Count;
            }
        }

        public Boolean IsPrivate {
            get {
                return method.IsPrivate;
            }
        }

        public Boolean IsInit {
            get {
                return method.IsConstructor;
            }
        }

        public Boolean IsAbstract {
            get {
                return method.IsAbstract;
            }
        }

        public Boolean IsFinal {
            get {
                return method.IsFinal;
            }
        }

        public System.Reflection.MethodBase Method {
            get {
                return method;
            }
        }

        public String Name {
            get {
                return method.Name;
            }
        }

        public ClassInfo DeclaringClass {
            get {
                return new ClassInfo(this.declaringClass);
            }
        }

        public Int32 NumberOfParameters {
            get {
                return numberOfParameters;
            }
        }

        public ClassInfo ReturnType {
            get {
                // Constructors are MethodBase but not System.Reflection.MethodInfo, so they report
                // void as their return type.
                if (!(method is System.Reflection.MethodInfo)) {
                    return new ClassInfo(typeof(void));
                }
                return new ClassInfo(((System.Reflection.MethodInfo)method).ReturnType);
            }
        }

        public Int32 NumberOfOutParameters {
            get {
                var res = 0;

                var parameters = method.GetParameters();
                for (var i = 0; i < parameters.GetLength(0); i++) {
                    // Counts parameters flagged out or retval; plain ref parameters carry neither
                    // flag and are skipped, so (ref int a, out int b) gives 1.
                    if (parameters[i].IsOut || parameters[i].IsRetval) {
                        res++;
                    }
                }

                return res;
            }
        }
    }
}
