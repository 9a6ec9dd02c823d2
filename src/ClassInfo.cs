/*
 * Wraps a single runtime Type and exposes what an analysis pass needs about it: a slash-separated
 * name, type flags, base type, interfaces, attributes, fields, methods and constructors. Member
 * lists come from asking reflection once for public and once for non-public members with
 * DeclaredOnly, so inherited members are left out, and each result is wrapped in this project's
 * FieldInfo or MethodInfo. Interfaces, fields, methods and the static constructor are computed on
 * first read and cached, while attributes and the parent are rebuilt on every read. Members whose
 * wrapper throws MissingMethodException are dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CSharpImpl
{
    public class ClassInfo
    {
        private readonly Type type;
        private Vector<ClassInfo> interfaces;
        /// <summary>
        /// Unqualified FieldInfo and MethodInfo resolve to the CSharpImpl types, because types in
        /// the enclosing namespace win over those from the using directive; the reflection types
        /// are written fully qualified.
        /// </summary>
        private Vector<FieldInfo> instanceFields;
        private Vector<FieldInfo> staticFields;
        private Vector<MethodInfo> instanceMethods;
        private Vector<MethodInfo> staticMethods;
        /// <summary>
        /// Stays null when the type has no type initializer, so StaticConstructor repeats the check
        /// on each read in that case.
        /// </summary>
        private MethodInfo staticConstructor;

        public ClassInfo(Type classType)
        {
            type = classType;
        }

        /// <summary>
        /// Searches the public properties for one whose public getter or setter equals the given
        /// method and returns the first match. GetGetMethod and GetSetMethod return null for
        /// non-public accessors, so those never match and the result is null. A TypeLoadException
        /// while listing properties also gives null.
        /// </summary>
        public PropertyInfo getPropertyForMethod(MethodBase method) {
            try {
                if(type.GetProperties() != null) {
                    foreach(PropertyInfo prop in type.GetProperties()) {
                        if(method.Equals(prop.GetGetMethod()) || method.Equals(prop.GetSetMethod())) {
                            return prop;
                        }
                    }
                }
            } catch (TypeLoadException e) {
                // happens sometimes, not much we can do
            }
            //nope we didn't find the property
            return null;
        } 

        public Vector<FieldInfo> ComputeFields(BindingFlags bindingFlags)
        {
            System.Reflection.FieldInfo[] fieldInfos = type.GetFields(bindingFlags);
            Vector<FieldInfo> result = new Vector<FieldInfo>(fieldInfos.Length);
            foreach (System.Reflection.FieldInfo fi in fieldInfos)
            {
                result.Add(new FieldInfo(fi));
            }
            return result;
        }

        public Vector<MethodInfo> ComputeConstructors()
        {
            // Public and non-public constructors are fetched separately, so the result lists every
            // instance constructor with public ones first; static constructors are left to
            // StaticConstructor.
            ConstructorInfo[] constructorInfos = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);

            ConstructorInfo[] privateConstructorInfos = type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance);

            Vector<MethodInfo> result = new Vector<MethodInfo>(constructorInfos.Length + privateConstructorInfos.Length);
            foreach (ConstructorInfo ci in constructorInfos)
            {
                try
                {
                    // A MissingMethodException from the wrapper skips only this constructor; the
                    // rest are still added.
                    result.Add(new MethodInfo(ci, this.type));
                }
                catch (MissingMethodException e)
                {
                    // weird, but keep going
                }
            }
            foreach (ConstructorInfo ci in privateConstructorInfos)
            {
                try
                {
                    result.Add(new MethodInfo(ci, this.type));
                }
                catch (MissingMethodException e)
                {
                    // weird, but keep going
                }
            }

            return result;
        }

        public Vector<MethodInfo> ComputeMethods(BindingFlags bindingFlags)
        {
            // The caller's flags decide visibility and instance or static; every caller here adds
            // DeclaredOnly.
            System.Reflection.MethodInfo[] methodInfos = type.GetMethods(bindingFlags);
            Vector<MethodInfo> result = new Vector<MethodInfo> (methodInfos.Length);
                foreach (System.Reflection.MethodInfo mi in methodInfos)
                {
                    try
                    {
                        result.Add(new MethodInfo(mi, this.type));
                    }
                    catch (MissingMethodException e)
                    {
                        // weird, but keep going
                    }
                }
            return result;
        }


        public override int GetHashCode()
        {
            // A null type hashes to 0 and equals only another wrapper of null, keeping Equals and
            // GetHashCode consistent.
            if (type == null) return 0;
            return type.GetHashCode();
        }

        public override bool Equals(Object other)
        {
            if (other is ClassInfo)
            {
                ClassInfo a = (ClassInfo)other;
                if (type == null) return a.type == null;
                return type.Equals(a.type);
            }
            return false;
        }

        public Vector<AttributeInfo> Attributes
        {
            get
            {
                // CustomAttributeData reads attribute metadata without constructing the attribute
                // objects.
                IList<CustomAttributeData> customAttrs = CustomAttributeData.GetCustomAttributes(type);
                Vector<AttributeInfo> result = new Vector<AttributeInfo>(customAttrs.Count);
                foreach (CustomAttributeData att in customAttrs)
                {
                    result.Add(new AttributeInfo(att));
                }
                return result;
            }
        }

        public Vector<ClassInfo> Interfaces
        {
            get
            {
                if (interfaces == null)
                {
                    Type[] tps = type.GetInterfaces();
                    interfaces = new Vector<ClassInfo>(tps.Length);
                    foreach (Type tp in tps)
                    {
                        interfaces.Add(new ClassInfo(tp));
                    }
                }
                return interfaces;
            }
        }

        public Vector<MethodInfo> InstanceMethods
        {
            get
            {
                if (instanceMethods == null)
                {
                    instanceMethods = new Vector<MethodInfo>(1);
                    // The cached list holds public methods, then non-public methods, then all
                    // instance constructors, in that order.
                    instanceMethods.AddAll(this.ComputeMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                    instanceMethods.AddAll(this.ComputeMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                    instanceMethods.AddAll(this.ComputeConstructors());
                }
                return instanceMethods;
            }
        }

        public MethodInfo StaticConstructor
        {
            get
            {
                // TypeInitializer is the static constructor, or null when the type has none, in
                // which case this returns null.
                if (staticConstructor == null && this.type.TypeInitializer != null)
                {
                    staticConstructor = new MethodInfo(this.type.TypeInitializer, this.type);
                }
                return staticConstructor;
            }
        }

        public Vector<MethodInfo> StaticMethods
        {
            get
            {
                if (staticMethods == null)
                {
                    staticMethods = new Vector<MethodInfo>(1);
                    // Static members come out public first, then non-public; no constructors are
                    // added here.
                    staticMethods.AddAll(this.ComputeMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly));
                    staticMethods.AddAll(this.ComputeMethods(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly));
                }
                return staticMethods;
            }
        }

        public Vector<FieldInfo> InstanceFields
        {
            get
            {
                if (instanceFields == null)
                {
                    instanceFields = new Vector<FieldInfo>(1);
                    instanceFields.AddAll(this.ComputeFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                    instanceFields.AddAll(this.ComputeFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                }
                return instanceFields;
            }
        }

        public Vector<FieldInfo> StaticFields
        {
            get
            {
                if (staticFields == null)
                {
                    staticFields = new Vector<FieldInfo>(1);
                    staticFields.AddAll(this.ComputeFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly));
                    staticFields.AddAll(this.ComputeFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly));
                }
                return staticFields;
            }
        }

        public Type Type
        {
            get
            {
                return type;
            }
        }

        public string Name
        {
            get
            {
                // Types without a FullName, such as generic parameters, fall back to Namespace +
                // "/" + Name.
                string typeFullName = type.FullName == null ? type.Namespace + "/" + type.Name : type.FullName;
                // Only the part before the first backtick has its dots turned into slashes; the
                // arity and anything after it are kept. System.Collections.Generic.List`1 gives
                // System/Collections/Generic/List`1, and Outer.Inner gives Outer/Inner. A backtick
                // at index 0 or 1 falls to the else branch, which replaces every dot.
                if (typeFullName.IndexOf('`') > 1)
                    return typeFullName.Substring(0, typeFullName.IndexOf('`')).Replace('.', '/') + typeFullName.Substring(typeFullName.IndexOf('`'));
                else
                    return typeFullName.Replace('.', '/');
            }
        }

        public bool IsValueType
        {
            get
            {
                return type.IsValueType;
            }
        }

        public bool IsAbstract
        {
            get
            {
                return type.IsAbstract;
            }
        }

        public bool IsByRef
        {
            get
            {
                return type.IsByRef;
            }
        }

        public bool IsGeneric
        {
            get
            {
                // True only for constructed generic types such as List<int>; open definitions like
                // List<T> and generic parameters give false.
                return type.IsGenericType && !type.IsGenericTypeDefinition && !type.IsGenericParameter;
            }
        }

        public bool IsGenericParameter
        {
            get
            {
                return type.IsGenericParameter;
            }
        }

        public bool IsPrimitive
        {
            get
            {
                // void counts as primitive here, although Type.IsPrimitive is false for it.
                return type.IsPrimitive || type.Equals(typeof(void));
            }
        }

        public bool IsPublic
        {
            get
            {
                // IsPublic is false for nested types, even public ones.
                return type.IsPublic;
            }
        }

        public bool IsArray
        {
            get
            {
                return type.IsArray;
            }
        }

        public bool IsInterface
        {
            get
            {
                return type.IsInterface;
            }
        }

        public bool IsPointer
        {
            get
            {
                return type.IsPointer;
            }
        }

        public ClassInfo Parent
        {
            get
            {
                // BaseType is null for Object and for interfaces, so those give a null parent.
                Type baseType = type.BaseType;
                if (baseType != null)
                    return new ClassInfo(baseType);
                return null;
            }
        }
    }
}
