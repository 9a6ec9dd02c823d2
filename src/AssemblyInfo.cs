using System;
using System.Collections.Generic;
using System.Reflection;

namespace CSharpImpl
{
    public class AssemblyInfo
    {
        private readonly Assembly assembly;
        private Vector<ClassInfo> classes;

        public AssemblyInfo(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public Assembly Assembly
        {
            get { return assembly; }
        }

        public string Name
        {
            get { return assembly.GetName().ToString(); }
        }

        public int ClassCount
        {
            get { return Classes.Count; }
        }

        public Vector<ClassInfo> Classes
        {
            get
            {
                if (classes == null) classes = ComputeClasses();
                return classes;
            }
        }

        public override int GetHashCode()
        {
            return assembly.GetHashCode();
        }

        public override bool Equals(System.Object obj)
        {
            if (obj is AssemblyInfo)
            {
                AssemblyInfo a = (AssemblyInfo)obj;
                return assembly.Equals(a.assembly);
            }
            return false;
        }

        public string[] GetRefrencedAssamblies() {
            string[] refrencedAssemblies = null;
            try {
                List<string> names = new List<string>();
                AssemblyName[] list =  assembly.GetReferencedAssemblies();
                if(list != null) {
                    foreach(AssemblyName name in list) {
                        if(name != null) {
                            names.Add(name.FullName);
                        }
                    }
                    refrencedAssemblies = names.ToArray();
                }   
            } catch(ArgumentOutOfRangeException e) {
                Console.WriteLine(e.StackTrace);
                throw e;
            }
            return refrencedAssemblies;
        }

        private Vector<ClassInfo> ComputeClasses()
        {
            Vector<ClassInfo> result = new Vector<ClassInfo>(1);

            try
            {
                System.Type[] tps = assembly.GetTypes();
                if (tps != null) // tps could very well be null if, for example, we have trouble finding one of the refrenced assemblies
                {
                for (int i = 0; i < tps.Length; i++)
                {
                    System.Type tp = tps[i];
                    if (tp != null) // tp could very well be null if, for example, we have trouble finding one of the refrenced assemblies
                        result.Add(new ClassInfo(tp));
                }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                Exception[] exceptions = ex.LoaderExceptions;
                if (exceptions != null)
                {
                    for (int i = 0; i < exceptions.Length; i++)
                        Console.WriteLine("Debug AssemblyInfo.cs ComputeClasses() loader exception = " + exceptions[i].Message);
                }
                Type[] types = ex.Types;
                if (types != null)
                {
                    Console.WriteLine("Debug AssemblyInfo.cs ComputeClasses() Types from exception");
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type type = types[i];
                        if (type != null) // Can happen if, for example, assemblies depends on .dll files that can't be found
                            result.Add(new ClassInfo(type));
                    }
                }
            }

            return result;
        }


    }
}
