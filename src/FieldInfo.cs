/*
 * Wraps one reflected field and answers questions about it by passing each property through to the
 * underlying System.Reflection field. Type and attribute wrappers are built fresh on every read
 * rather than cached.
 */
namespace CSharpImpl {
    using System;
    using System.Reflection;

    public class FieldInfo {
        private readonly System.Reflection.FieldInfo field;
        public FieldInfo(System.Reflection.FieldInfo field) {
            this.field = field;
        }
        /// <summary>
        /// Two wrappers are equal when they hold equal reflected fields, and the hash comes from
        /// that same field, so equal wrappers always hash alike and can serve as dictionary keys.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is FieldInfo && (obj as FieldInfo).field.Equals(field);
        }
        public override int GetHashCode() {
            return field.GetHashCode();
        }
        public Vector<AttributeInfo> Attributes {
            get {
                // CustomAttributeData reads attribute metadata without running the attribute
                // constructors, and the vector is sized to the count and rebuilt on each read.
                var attributeData = CustomAttributeData.GetCustomAttributes(field);
                var res = new Vector<AttributeInfo>(attributeData.Count);
                foreach (var a in attributeData) {
                    res.Add(new AttributeInfo(a));
                }
                return res;
            }
        }

        public Boolean IsStatic {
            get {
                return field.IsStatic;
            }
        }

        public ClassInfo Type {
            get {
                return new ClassInfo(field.FieldType);
            }
        }

        public String Name {
            get {
                return field.Name;
            }
        }

        public System.Reflection.FieldInfo Field {
            get {
                return field;
            }
        }
    
        public Boolean IsPublic {
            get {
                return field.IsPublic;
            }
        }

        public Boolean IsPrivate {
            get {
                return field.IsPrivate;
            }
        }

        public Boolean IsInitOnly {
            get {
                return field.IsInitOnly;
            }
        }

        public ClassInfo DeclaringClass {
            get {
                return new ClassInfo(field.DeclaringType);
            }
        }
    }
}
