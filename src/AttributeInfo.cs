/*
 * Turns one custom attribute use, read as CustomAttributeData, into plain records: the attribute
 * type plus its positional and named arguments. Each argument keeps its type and its value
 * rendered as a string. AttributeInfo builds both argument arrays once in its constructor and
 * compares two uses by type and then argument by argument, while ClassInfo wrappers for types are
 * made fresh on each request.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CSharpImpl
{
    public class AttributeArgumentInfo
    {
        private readonly Type _type;
        private readonly string _val;
        public AttributeArgumentInfo(Type type, string val)
        {
            _type = type;
            _val = val;
        }
        public ClassInfo type
        {
            // A new wrapper is built on every read; ClassInfo compares by the wrapped Type, so two
            // reads still compare equal.
            get { return new ClassInfo(_type); }
        }
        public string val
        {
            get { return _val; }
        }
        /// <summary>
        /// Two arguments are equal when they have the same type and the same rendered value, and
        /// the hash comes from those two, so two readings of one attribute use compare equal.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is AttributeArgumentInfo)) return false;
            AttributeArgumentInfo a = (AttributeArgumentInfo)other;
            return _type.Equals(a._type) && _val.Equals(a._val);
        }
        public override int GetHashCode()
        {
            return _type.GetHashCode() ^ _val.GetHashCode();
        }
    }
    public class NamedAttributeArgumentInfo : AttributeArgumentInfo
    {
        private readonly string _name;
        public NamedAttributeArgumentInfo(Type type, string val, string name) : base(type, val)
        {
            _name = name;
        }
        public string name
        {
            get { return _name; }
        }
        /// <summary>
        /// Also requires the same member name, so two assignments of one value to different
        /// members differ.
        /// </summary>
        public override bool Equals(object other)
        {
            return other is NamedAttributeArgumentInfo && base.Equals(other) && _name.Equals(((NamedAttributeArgumentInfo)other)._name);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ _name.GetHashCode();
        }
    }
    public class AttributeInfo
    {
        private readonly Type attribute;
        private readonly AttributeArgumentInfo[] arguments;
        private readonly NamedAttributeArgumentInfo[] namedArguments;
        public AttributeInfo(CustomAttributeData att)
        {
            // The attribute type is taken from the constructor that was used, since that
            // constructor is declared by the attribute class.
            attribute = att.Constructor.DeclaringType;

            int count = 0;
            IList<CustomAttributeTypedArgument> args = att.ConstructorArguments;
            // Arrays are sized from the metadata counts and filled in order with a running index,
            // so position i matches constructor parameter i.
            arguments = new AttributeArgumentInfo[args.Count];
            foreach (CustomAttributeTypedArgument arg in args)
            {
                Type type= arg.ArgumentType;
                Object val =arg.Value;
                // Values are kept only as text: String.Format calls ToString on the value, so an
                // int 5 becomes "5".
                arguments[count++] = new AttributeArgumentInfo(type , String.Format("{0}", val));
            }

            count = 0;
            IList<CustomAttributeNamedArgument> namedArgs = att.NamedArguments;
            namedArguments = new NamedAttributeArgumentInfo[namedArgs.Count];
            foreach (CustomAttributeNamedArgument namedArg in namedArgs)
            {
                Type type= namedArg.TypedValue.ArgumentType;
                Object val = namedArg.TypedValue.Value;
                // MemberInfo is the field or property the named argument assigns, so AllowMultiple
                // = true gives name "AllowMultiple" and val "True".
                String name = namedArg.MemberInfo.Name;
                namedArguments[count++] = new NamedAttributeArgumentInfo(type, String.Format("{0}", val), name);
            }
        }
        public AttributeInfo(Type attribute, AttributeArgumentInfo[] arguments)
        {
            this.attribute = attribute;
            this.arguments = arguments;
            this.namedArguments = new NamedAttributeArgumentInfo[0];
        }
        public NamedAttributeArgumentInfo[] NamedArguments
        {
            get { return namedArguments; }
        }
        public AttributeArgumentInfo[] Arguments
        {
            get { return arguments; }
        }
        public Type Attribute
        {
            get { return attribute; }
        }
        public ClassInfo Type
        {
            get { return new ClassInfo(attribute); }
        }
        /// <summary>
        /// Hashes only on the attribute type; Equals also requires the same type, so equal
        /// instances always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return attribute.GetHashCode();
        }
        /// <summary>
        /// Checks the attribute type first, then positional and named arguments pairwise in order,
        /// returning false at the first difference in count or element.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is AttributeInfo)) return false;
            AttributeInfo a = (AttributeInfo)other;
            if (!attribute.Equals(a.attribute)) return false;
            if (arguments.Length != a.arguments.Length) return false;
            for (int i = 0; i < arguments.Length; i++)
                if (!arguments[i].Equals(a.arguments[i])) return false;
            if (namedArguments.Length != a.namedArguments.Length) return false;
            for (int i = 0; i < namedArguments.Length; i++)
                if (!namedArguments[i].Equals(a.namedArguments[i])) return false;
            return true;
        }
    }
}
