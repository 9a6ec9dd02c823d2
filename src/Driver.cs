/*
 * Exposes loaded assemblies through integer handles. Each assembly, type, method, field and
 * attribute that is reached gets registered in a two-way map between its handle and its wrapper
 * object, and its handle is the map's size at the moment it is added. A caller first passes a file
 * path to FindImage, then walks outward: from the assembly handle to its classes, then to methods,
 * fields and attributes. Any query that meets a new reflection object registers it through
 * AddIfNeeded before returning its handle. Token resolution retries with less generic context
 * before giving up with -1. ClearCaches drops the per-query result arrays but never the handle
 * maps, so existing handles stay valid.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace CSharpImpl {
   /// <summary>
   /// Deriving from MarshalByRefObject lets other AppDomains call the driver through a proxy
   /// instead of a serialized copy; InitializeLifetimeService below keeps that proxy alive.
   /// </summary>
   public class Driver : System.MarshalByRefObject, Common.IDriver {
		/// <summary>
		/// Matches the null that MethodGetSourceFileName and ClassGetSourceFiles return when
		/// nothing is registered.
		/// </summary>
		public const string INVALID_SOURCE_FILE = null; 
		/// <summary>
		/// The largest ulong value, so it can never equal a real line number; MethodGetLineNumber
		/// returns it when no registered range covers the offset.
		/// </summary>
		public const ulong INVALID_LINE_NUMBER = ulong.MaxValue;
		/// <summary>
		/// Returned by lookups that find nothing; InvalidHandle prints a message and returns it.
		/// </summary>
		private const int INVALID_HANDLE=-1;
		private const bool DO_PROFILING = false;
		/// <summary>
		/// After this many EndProfiling calls the accumulated totals are written out and the
		/// counter starts over.
		/// </summary>
		private const int PROFILES_DUMP_THRESHOLD = 1000;

		/// <summary>
		/// Handle to assembly map; a new assembly's handle is assemblies.Count, so handles are
		/// consecutive in registration order.
		/// </summary>
		protected readonly TwoWayMap<int,AssemblyInfo> assemblies;
    /// <summary>
    /// Same AssemblyInfo objects keyed by full display name, consulted first by FindOrLoadImage and
    /// FindImage(Assembly).
    /// </summary>
    protected readonly TwoWayMap<string,AssemblyInfo> assembliesByName;
    /// <summary>
    /// Keyed by the text before the first comma of the full name; the first assembly registered
    /// under a short name keeps it, and later same-named assemblies are resolved to it.
    /// </summary>
    private readonly TwoWayMap<string,AssemblyInfo> assembliesByShortName;
		private readonly TwoWayMap<int,ClassInfo> classes;
		private readonly TwoWayMap<int,FieldInfo> fields;
		protected readonly TwoWayMap<int,MethodInfo> methods;
		private readonly TwoWayMap<int,AttributeInfo> attributes;
		/// <summary>
		/// Per method handle, maps IL offset ranges to source file and line; entries arrive from
		/// outside through RegisterLineMappings.
		/// </summary>
		protected readonly IDictionary<int,IDictionary<Range,LineInfo>> lineMappings;
		private readonly Dictionary<int, string[]> sourceMappings;
		/// <summary>
		/// Catch-clause type token to class handle, filled by MethodGetHandlers so ResolveTypeToken
		/// can answer those tokens without a module lookup.
		/// </summary>
		private readonly Dictionary<int, int> exceptionTokens;
		/// <summary>
		/// Assembly handle to the handles of the assemblies it references, built once per assembly
		/// by GetDependencies.
		/// </summary>
		private readonly Dictionary<int, int[]> dependencies;
		private readonly Dictionary<int, int[]> staticMethodsCache;
		private readonly Dictionary<int, int> staticConstructorCache;
		private readonly Dictionary<int, int[]> instanceMethodsCache;
		private readonly Dictionary<int, int[]> classAttributesCache;
		private readonly Dictionary<int, int[]> methodAttributesCache;
		/// <summary>
		/// Keyed by method handle plus token, because the same token value can appear in methods of
		/// different assemblies.
		/// </summary>
		private readonly Dictionary<MethodTokenKey,int> methodTokensCache;
		private static TimeSpan elapsedTime;
		/// <summary>
		/// Total elapsed time per calling method name, summed by EndProfiling.
		/// </summary>
		private static Dictionary<string,TimeSpan> timeProfiles;
		private static short profileDumpCounter;
		/// <summary>
		/// The first instance constructed; the static reflection-only resolve handler routes every
		/// request through it.
		/// </summary>
		private static	Driver staticDriver=null;
		private static bool isDotNetCore;
		// since the driver is implicitly shared between unit tests running in the same appdomain, we need to ensure that it is a singleton
		private static Driver driver;

		/// <summary>
		/// Lazily builds the shared instance. Because the constructor refuses a second instance,
		/// calling new Driver() anywhere before this makes this method throw.
		/// </summary>
		public static Driver GetDriver() {
			if (driver == null) {
                driver = new Driver();
			}
			return driver;
		}

    public Driver() {
      assemblies = new TwoWayMap<int,AssemblyInfo>();
      assembliesByName = new TwoWayMap<string,AssemblyInfo>();
      assembliesByShortName = new TwoWayMap<string,AssemblyInfo>();
      classes = new TwoWayMap<int, ClassInfo>();
      methods = new TwoWayMap<int, MethodInfo>();
      attributes = new TwoWayMap<int, AttributeInfo>();
      fields = new TwoWayMap<int, FieldInfo>();
      dependencies = new Dictionary<int, int[]>();
      exceptionTokens = new Dictionary<int, int>();
      instanceMethodsCache = new  Dictionary<int, int[]>();
      staticMethodsCache = new Dictionary<int, int[]>();
      staticConstructorCache = new Dictionary<int, int>();
      classAttributesCache = new Dictionary<int, int[]>();
      methodAttributesCache = new Dictionary<int, int[]>();
      lineMappings = new Dictionary<int,IDictionary<Range,LineInfo>>();
      sourceMappings = new Dictionary<int, string[]>();
      methodTokensCache = new Dictionary<MethodTokenKey, int>();

      // check if the completely unrelated instance 'a' is of the same core library as the driver, if it is, let's assume the library is dotnetcore    
      int a = 12345;

      // The type of an int lives in the core library, whose short name is System.Private.CoreLib
      // on .NET Core and mscorlib on .NET Framework, so this tells the two runtimes apart.
      if (getDllShortName(a.GetType().Assembly.FullName)== "System.Private.CoreLib") {
        isDotNetCore = true;            
      } else {
        isDotNetCore = false;
      }

      // Enforces one instance per AppDomain, since the static resolve handler can only forward to
      // a single driver.
      if (staticDriver == null) {
        staticDriver = this;
      } else {
        throw new InvalidOperationException("Expected the static field 'staticDriver' to be null during construction time.");
      }
    }

    /// <summary>
    /// A null lease gives the remoting proxy an unlimited lifetime, so a long analysis does not
    /// lose its connection to the driver.
    /// </summary>
    public override object InitializeLifetimeService() {
      return null;
    }

		// required for .NET Framework since the test and its dependency assemblies are loaded with ReflectionOnlyLoad so we need to override the assembly resolution to make sure they are loaded properly
		// it is unuseful and unused in .NET Core where Assembly.Load loads assemblies for reflection context as well
     static  Driver() {
      // The handler fires whenever a reflection-only load cannot find a dependency on its own.
      AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);
    }

    static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
    {
        // Forwards the requested full assembly name to FindOrLoadImage, so an instance must
        // already exist when a reflection-only load first needs a dependency.
        return staticDriver.FindOrLoadImage(args.Name);
    }    

		private static void StartProfiling() {
			// Stores the current time as ticks in a TimeSpan, so EndProfiling can subtract it from
			// a later DateTime.
			elapsedTime = new TimeSpan(DateTime.Now.Ticks);
		}

		private static void EndProfiling() {
			TimeSpan executionTime;
			DateTime now = DateTime.Now;
			// Subtracting the start ticks leaves a DateTime whose ticks equal the elapsed
			// duration, which is then turned back into a TimeSpan.
			now = now.Subtract(elapsedTime);
			executionTime = new TimeSpan(now.Ticks);
			// Frame 0 is EndProfiling itself and frame 1 is the method that called it, so timings
			// are grouped by the name of the profiled method.
			string caller = new System.Diagnostics.StackTrace().GetFrames()[1].GetMethod().Name;
			if(!timeProfiles.ContainsKey(caller)) {
				timeProfiles.Add(caller, new TimeSpan(0));
			}
			timeProfiles[caller] = timeProfiles[caller].Add(executionTime);

			// we don't want memory to fill up with profiling info so let's dump it to disk now and then :)
			if(++profileDumpCounter == PROFILES_DUMP_THRESHOLD) {
				DumpProfiles();
				profileDumpCounter = 0;
			}
		}

		private static void DumpProfiles() {
			// The file is overwritten on each dump, but timeProfiles is never cleared, so each
			// dump holds the totals since startup.
			using(TextWriter tw = new StreamWriter(@"C:\Temp\TIMES.TXT", false)) {
				foreach(string caller in timeProfiles.Keys) {
					var sb = new StringBuilder(caller);
					sb.Append(": ");
					sb.Append(timeProfiles[caller].TotalMilliseconds);
					sb.Append(" MS.");
					// Each line reads like "FindImage: 12.5 MS." with the total in milliseconds.
					tw.WriteLine(sb.ToString());
				}
			}
		}

    /// <summary>
    /// Drops only the derived arrays and token results; staticConstructorCache, dependencies,
    /// exceptionTokens and all handle maps are kept. Rebuilt arrays therefore get the same handles
    /// as before.
    /// </summary>
    public void ClearCaches() {
      instanceMethodsCache.Clear();
      staticMethodsCache.Clear();
      classAttributesCache.Clear();
      methodAttributesCache.Clear();
      methodTokensCache.Clear();
    }

    /// <summary>
    /// Converts one offset span of a method's IL into a Range and stores it with its file and line;
    /// a range already registered for that method is left unchanged.
    /// </summary>
    public void RegisterLineMappings(int methodIndex, ulong offsetStart, ulong offsetLength, string fileName, ulong lineNumber) {
      Range methodLineOffset = new Range(offsetStart, offsetLength);      
      LineInfo sourceLine = new LineInfo(fileName, lineNumber);
      AddLineMappings(methodIndex, new  KeyValuePair<Range,LineInfo>(methodLineOffset, sourceLine));
    }

    /// <summary>
    /// Dictionary.Add throws if the class already has source files, so each class may be registered
    /// only once.
    /// </summary>
    public void RegisterClassSourceFiles(int cls, string[] sourceFiles) {
      sourceMappings.Add(cls, sourceFiles);
    }

    /// <summary>
    /// The first mapping registered for a given range wins; later duplicates are ignored silently
    /// instead of throwing.
    /// </summary>
    private void AddLineMappings(int methodIndex, KeyValuePair<Range,LineInfo> e) {
      if(lineMappings.ContainsKey(methodIndex)) {
        var existingEntries = lineMappings[methodIndex];
        if(!existingEntries.ContainsKey(e.Key)) {
          existingEntries.Add(e);
        }
      }
      else {
        // Capacity 1 because most methods start with a single range and grow from there.
        IDictionary<Range,LineInfo> lineMapping = new Dictionary<Range,LineInfo>(1);
        lineMapping.Add(e);
        lineMappings.Add(methodIndex, lineMapping);
      }
    }

    public string GetPdbPath(int asmIndex) {
      // assume pdb exists alongside the .dll and get its path
      string dllPath = assemblies[asmIndex].Assembly.Location;
      // Cuts the path at its last dot, so "lib/Foo.Bar.dll" becomes "lib/Foo.Bar" and then
      // "lib/Foo.Bar.pdb".
      StringBuilder sb = new StringBuilder(dllPath.Remove(dllPath.LastIndexOf('.')));
      sb.Append(".pdb");
      string pdbPath = sb.ToString();

      // Returns null when no symbol file sits next to the library, which callers must treat as "no
      // line information".
      if(!File.Exists(pdbPath)) {
        return null;
      }

      return pdbPath;
    }

    public string[] ClassGetSourceFiles(int clsIndex) {
      string[] sourceFiles = null;
      if(sourceMappings.ContainsKey(clsIndex)) {
        sourceFiles = sourceMappings[clsIndex];
      }

      return sourceFiles;
    }

    /// <summary>
    /// Static wrapper over the shared driver that returns 0 rather than null when the class has no
    /// registered files.
    /// </summary>
    public static int ClassGetSourceFilesNumber(int clsIndex) {
      string[] sourceFiles = GetDriver().ClassGetSourceFiles(clsIndex);
      if(sourceFiles != null) {
				return sourceFiles.Length;
			}

      return 0;
    }

    /// <summary>
    /// Registers the static constructor (and, through AddIfNeeded, its declaring class) and caches
    /// its method handle. When there is none, -1 is returned and nothing is cached, so the check
    /// runs again on the next call.
    /// </summary>
    public int ClassGetStaticCtor(int clsIndex) {
      try {
        if(staticConstructorCache.ContainsKey(clsIndex)) {
          return staticConstructorCache[clsIndex];
        }
        var clsInfo = classes[clsIndex];
        MethodInfo staticCtorMI = clsInfo.StaticConstructor;
        if(staticCtorMI != null) {
          AddIfNeeded(staticCtorMI);
          // The handle is read back from the methods map after registration, so an already known
          // constructor keeps its earlier handle.
          staticConstructorCache.Add(clsIndex, methods[staticCtorMI]);
          return staticConstructorCache[clsIndex];
        }
        else {
          return INVALID_HANDLE;
        }
      } catch (Exception e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    /// <summary>
    /// Registers the attribute's own type on demand; AddIfNeeded may return an equivalent class
    /// from a same-short-name assembly, whose handle is then the one returned.
    /// </summary>
    public int AttributeGetType(int attIndex) {
      AttributeInfo attInfo = attributes[attIndex];
      ClassInfo attTypeCI = AddIfNeeded(attInfo.Type);
      return classes[attTypeCI];
    }

    public int AttributeArgumentCount(int attIndex) {
      AttributeInfo attInfo = attributes[attIndex];
      var args  = attInfo.Arguments;
      // Arguments is an array of the positional constructor arguments, so its first dimension is
      // the argument count.
      return args.GetLength(0);
    }

    public int AttributeArgumentType(int attIndex, int argIndex) {
      AttributeInfo attInfo = attributes[attIndex];
      // Positional argument types are registered lazily here, the same way as attribute types.
      ClassInfo argTypeCI = AddIfNeeded(attInfo.Arguments[argIndex].type);
      return classes[argTypeCI];
    }

    public string AttributeArgumentValue(int attIndex, int argIndex) {
      try {
        AttributeInfo attInfo = attributes[attIndex];
        // The value comes back already rendered as a string by AttributeInfo.
        return attInfo.Arguments[argIndex].val;
      } catch(Exception e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    public int AttributeNamedArgumentCount(int attIndex) {
      AttributeInfo attInfo = attributes[attIndex];
      // Named arguments are the property and field assignments written in the attribute usage,
      // counted separately from positional ones.
      return attInfo.NamedArguments.GetLength(0);
    }

    public int AttributeNamedArgumentType(int attIndex, int argIndex) {
      AttributeInfo attInfo = attributes[attIndex];
      ClassInfo argTypeCI = AddIfNeeded(attInfo.NamedArguments[argIndex].type);
      return classes[argTypeCI];
    }

    public string AttributeNamedArgumentValue(int attIndex, int argIndex) {
      try {
        AttributeInfo attInfo = attributes[attIndex];
        return attInfo.NamedArguments[argIndex].val;
      } catch(Exception e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    public string AttributeNamedArgumentName(int attIndex, int argIndex) {
      try {
        AttributeInfo attInfo = attributes[attIndex];
        return attInfo.NamedArguments[argIndex].name;
      } catch(Exception e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    /// <summary>
    /// Handles outside the tested range, and methods with no attribute list for the parameter, give
    /// null rather than an empty array.
    /// </summary>
    public int[] MethodGetCustomParameterAttributes(int methodIndex, int parameter) {
      int[] attrs = null;
      if((methodIndex >= 0) &&
         (methodIndex < methods.Count)) {        
        var theseAttrs = methods[methodIndex].ParameterAttributes(parameter);
        if(theseAttrs != null) {
          attrs = new int[theseAttrs.Count];
          for(int i = 0; i < theseAttrs.Count; i++) {
            // Each attribute is registered first so the map lookup on the next line always finds a
            // handle.
            this.AddIfNeeded(theseAttrs[i]);
            attrs[i] = attributes[theseAttrs[i]];
          }
        }
      }
      
      return attrs;
    }

    /// <summary>
    /// Results are cached per method handle, so repeated queries return the same array instance.
    /// </summary>
    public int[] MethodGetCustomAttributes(int methodIndex) {
      try {
				if(!methodAttributesCache.ContainsKey(methodIndex)) {
					var theseAttrs = methods[methodIndex].Attributes;
					var attrs = new int[theseAttrs.Count];
					for(int i = 0; i < theseAttrs.Count; i++) {
						AddIfNeeded(theseAttrs[i]);
						attrs[i] = attributes[theseAttrs[i]];
					}
					methodAttributesCache.Add(methodIndex, attrs);
				}
				return methodAttributesCache[methodIndex];
			} catch(TypeLoadException e) {
        // The stack trace is printed before the exception is rethrown to the caller.
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    /// <summary>
    /// Unlike the method and class variants, field attributes are rebuilt into a new array on every
    /// call.
    /// </summary>
    public int[] FieldGetCustomAttributes(int fieldIndex) {
			try {
				var theseAttrs = fields[fieldIndex].Attributes;
				int[] attrs = new int[theseAttrs.Count];
				for(int i = 0; i < theseAttrs.Count; i++) {
					AddIfNeeded(theseAttrs[i]);
					attrs[i] = attributes[theseAttrs[i]];
				}
				return attrs;
			} catch(TypeLoadException e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    /// <summary>
    /// Cached per class, like the method variant; ClearCaches forces a rebuild.
    /// </summary>
    public int[] ClassGetCustomAttributes(int clsIndex) {
			if(!classAttributesCache.ContainsKey(clsIndex)) {
				ClassInfo classInfo = classes[clsIndex];
				var theseAttrs = classInfo.Attributes;
				int[] attrs = new int[theseAttrs.Count];
				for(int i = 0; i < theseAttrs.Count; i++) {
					AddIfNeeded(theseAttrs[i]);
					attrs[i] = attributes[theseAttrs[i]];
				}
				classAttributesCache.Add(clsIndex, attrs);
			}
			return classAttributesCache[clsIndex];
    }

    public Assembly FindOrLoadImage(string imagePath) {
       Assembly assembly = null;

       if (assembliesByName.ContainsKey(imagePath))       
         assembly = assembliesByName[imagePath].Assembly;       
       else {
        try {          
          assembly = isDotNetCore ? Assembly.Load(imagePath) : Assembly.ReflectionOnlyLoad(imagePath);              
        }
        catch(Exception e) {          
          var shortName = getShortName(imagePath);          
          if (shortName != null) {
            if (assembliesByShortName.ContainsKey(shortName)) {
              assembly = assembliesByShortName[shortName].Assembly;                            
              Console.WriteLine("using "+assembly.FullName+" for "+imagePath);
            }else {            
            try {              
              assembly = isDotNetCore ? Assembly.Load(shortName) : Assembly.ReflectionOnlyLoad(shortName);                             
              Console.WriteLine("loaded "+assembly.FullName+" for "+imagePath);
            }
            catch(Exception e2) {              
               // Keeps the short-name failure so that it, rather than the first failure, is thrown
               // when nothing was found.
               e = e2;
            }
            }
          }                                      
          if (assembly == null) throw e;
        }
       }
      return assembly;
    }

		/// <summary>
		/// Same split as getShortName, but static so the constructor and FindImage can name the
		/// core library with it.
		/// </summary>
		private static string getDllShortName(string fullName) {
			var v = fullName.IndexOf(",");
			if(v == -1) {        
				return null;
			}
			return fullName.Substring(0, v);
		}
    /// <summary>
    /// Loads the library at the given path and returns its assembly handle. It returns
    /// INVALID_HANDLE when nothing could be loaded or when the file is not a .NET image
    /// (BadImageFormatException).
    /// </summary>
    public int FindImage(string imagePath) {      
			try {        
        Assembly assembly = null;
        try {
          // A path ending in "System.Private.CoreLib.dll" reuses the core assembly that is already
          // loaded, so its types are the same Type objects the runtime itself uses.
          if (isDotNetCore) {                  
            int a = 12345;
            Assembly coreAsm = a.GetType().Assembly;
            string coreAssemblyName = getDllShortName(coreAsm.FullName);                                  
            // in .NET Core we must use Load to be able to load core framework types in the reflection context since there is no specific "reflection context" in .NET Core
            // if the assembly happens to load the executing assembly we use the executing Assembly instance described in the Assembly.FullName string
            if (imagePath.EndsWith(coreAssemblyName+".dll")) {
              assembly = coreAsm;
            } else {          
              assembly = Assembly.LoadFrom(imagePath);
            }
          } else {
            assembly = Assembly.ReflectionOnlyLoadFrom(imagePath);
          }
        }
        catch(System.IO.FileLoadException) {
          // A load conflict falls back to any assembly already in the domain whose file name
          // matches exactly, e.g. a path ending in Foo.dll matches a loaded assembly located at
          // .../Foo.dll.
          string fileName = System.IO.Path.GetFileName(imagePath);
          foreach(var c in AppDomain.CurrentDomain.GetAssemblies()) {
            string thisFileName = Path.GetFileName(c.Location);
            if(thisFileName.Equals(fileName)) {
              assembly = c;
              break;
            }
          }
        }
        catch(FileNotFoundException) {          
          string shortName = getShortName(imagePath);
          if(shortName != null) {
            return FindImage(shortName);
          }
        }
       
        if(assembly != null) {          
          return FindImage(assembly);
        }

        return INVALID_HANDLE;
      } catch(System.BadImageFormatException) {
        return INVALID_HANDLE;
      } catch(Exception e) {
        Console.WriteLine(imagePath);
        Console.WriteLine(e.GetType().ToString());
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    /// <summary>
    /// Registers an assembly, preferring an existing entry with the same full name, then one with
    /// the same short name, so another version of an already known library resolves to the same
    /// handle. A truly new assembly receives the next handle and is indexed by its full name, and
    /// by its short name unless that short name is taken.
    /// </summary>
    private int FindImage(Assembly asm) {
      AssemblyInfo assemblyInfo = null;            
      foreach (string imagePath in assembliesByName.GetKeys<string>()) {
        if (imagePath.Equals(asm.FullName)) {
          assemblyInfo = assembliesByName[imagePath];
          break;
        }
      }
      if (assemblyInfo == null) {        
        string shortName = getShortName(asm.FullName);
        if (shortName != null) {
          foreach (string imagePath in assembliesByShortName.GetKeys<string>()) {
            if (imagePath.Equals(shortName)) {
              assemblyInfo = assembliesByShortName[imagePath];
              break;
            }
          }

        }

      }
      if (assemblyInfo == null) {
        assemblyInfo = new AssemblyInfo(asm);        
      }
      if(!assemblies.ContainsKey(assemblyInfo)) {
        assemblies.Add(assemblies.Count, assemblyInfo);
        assembliesByName.Add(assemblyInfo.Assembly.GetName().FullName, assemblyInfo);
        var shortName = getShortName(assemblyInfo.Assembly.GetName().FullName);
        if (shortName != null) {
          if (!assembliesByShortName.ContainsKey(shortName))
            assembliesByShortName.Add(shortName, assemblyInfo);
        }
      }

      // Read back through the map, so a repeated call for a known assembly returns its original
      // handle.
      return assemblies[assemblyInfo];
    }

    /// <summary>
    /// Linear scan over handles 0 to Count-1 comparing full names exactly; -1 when none match.
    /// </summary>
    public int GetImage(string assemblyName) {
      for(int i = 0; i < assemblies.Count; i++) {
        if(assemblyName.Equals(ImageGetAssemblyName(i))) {
          return i;
        }
      }
      return INVALID_HANDLE;
    }

    public int MethodGetMaxStackHeight(int index) {
      return methods[index].MaxStackHeight;
    }

    /// <summary>
    /// Unknown handles give null instead of throwing.
    /// </summary>
    public string ImageGetAssemblyName(int index) {
      string fullName = null;
      if(assemblies.ContainsKey(index)) {
        fullName = assemblies[index].Name;
      }

      return fullName;
    }

    /// <summary>
    /// Unknown handles give -1.
    /// </summary>
    public int ImageGetNumberOfClasses(int index) {
      int count = -1;
      if(assemblies.ContainsKey(index)) {
        count = assemblies[index].ClassCount;
      }

      return count;
    }
    public string[] ImageGetRefrencedAssamblies(int asmIndex) {
      string[] assamblies = null;
      if(assemblies.ContainsKey(asmIndex)) {
        assamblies = assemblies[asmIndex].GetRefrencedAssamblies();
      }

      return assamblies;
    }

    /// <summary>
    /// The first range in enumeration order that contains the offset supplies the file name. If
    /// ranges overlap, the answer depends on the dictionary's order. Methods without mappings give
    /// null.
    /// </summary>
    public string MethodGetSourceFileName(int methodIndex, ulong offset) {
      string sourceFile = null;
      if(lineMappings.ContainsKey(methodIndex)) {
        var methodMappings = lineMappings[methodIndex];
        foreach(var methodLocation in methodMappings.Keys) {
          if(methodLocation.Contains(offset)) {
            sourceFile = methodMappings[methodLocation].FileName;
            break;
          }
        }
      }

      return sourceFile;
    }

    /// <summary>
    /// Same scan as MethodGetSourceFileName, but returns the line; virtual so a subclass can
    /// replace how offsets map to lines.
    /// </summary>
    public virtual ulong MethodGetLineNumber(int methodIndex, ulong offset) {
      ulong ln = INVALID_LINE_NUMBER;
      if(lineMappings.ContainsKey(methodIndex)) {
        var methodMappings = lineMappings[methodIndex];
        foreach(var methodLocation in methodMappings.Keys) {
          if(methodLocation.Contains(offset)) {
            ln = methodMappings[methodLocation].LineNumber;
            break;
          }
        }
      }

      return ln;
    }

    public bool MethodIsNative(int index) {
      return (methods[index].IsNative);
    }

    public int MethodNumberOfOutParameters(int index) {
      return (methods[index].NumberOfOutParameters);
    }

    public int MethodGetMaxLocals(int index) {
      return methods[index].LocalVariablesCount;
    }

    /// <summary>
    /// Returns the same count as ImageGetNumberOfClasses without the -1 fallback for unknown
    /// handles.
    /// </summary>
    public int NumberOfClasses(int index) {
      AssemblyInfo assInfo = assemblies[index];
      return assInfo.ClassCount;
    }
    
		// assembly index is 1-based
		public int[] ImageAllClasses(int asmIndex) {
      try {
				var types = assemblies[asmIndex].Classes;
        var retVals = new List<int>(types.Count);
        for(int i = 0; i < types.Count; i++) {
          // Entries whose Type is null are skipped, so the result can be shorter than ClassCount.
          if(types[i].Type != null) {
            // Each class goes through AddIfNeeded, so a class that has an equivalent in a
            // same-short-name assembly is reported by that equivalent's handle.
            ClassInfo clsInfo = AddIfNeeded(types[i]);
            retVals.Add(classes[clsInfo]);
          }
        }

				return retVals.ToArray();
      } catch(FileNotFoundException e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
    }

    public int[] ClassGetDeclaredInterfaces(int clsIndex) {
   		var clsInfo = classes[clsIndex];
      var types = clsInfo.Interfaces;
			int[] retVal = new int[types.Count];
			for(int i = 0; i < types.Count; i++) {
				// GetClassIndex registers each interface on demand, so interfaces from other
				// assemblies also get handles.
				retVal[i] = GetClassIndex(types[i]);
			}

			return retVal;
    }

    /// <summary>
    /// The class already has a handle, so its static methods are added directly, skipping the
    /// declaring-class step that AddIfNeeded would perform.
    /// </summary>
    public int[] ClassGetDeclaredStaticMethods(int clsIndex) {
			if(!staticMethodsCache.ContainsKey(clsIndex)) {
				var clsInfo = classes[clsIndex];
				var methodInfos = clsInfo.StaticMethods;
        var methodsIndices=new int[methodInfos.Count];
				for(int i = 0; i < methodInfos.Count; i++) {
					if(!methods.ContainsKey(methodInfos[i])) {
						methods.Add(methods.Count, methodInfos[i]);
					}
					methodsIndices[i] = methods[methodInfos[i]];
				}
				staticMethodsCache.Add(clsIndex, methodsIndices);
			}

			return staticMethodsCache[clsIndex];
    }

    public int[] ClassGetDeclaredInstanceMethods(int clsIndex) {
      try {
				if(!instanceMethodsCache.ContainsKey(clsIndex)) {
					var clsInfo = classes[clsIndex];
          var methodInfos = clsInfo.InstanceMethods;
          var methodsIndices = new int[methodInfos.Count];
					for(int i = 0; i < methodInfos.Count; i++) {
						// AddIfNeeded also makes sure the method's declaring class is registered
						// before the method gets a handle.
						AddIfNeeded(methodInfos[i]);
						methodsIndices[i] = methods[methodInfos[i]];
					}
					instanceMethodsCache.Add(clsIndex, methodsIndices);
				}

				return instanceMethodsCache[clsIndex];
      } catch (MissingMethodException e) {
        Console.WriteLine(e.StackTrace);
        // Prints the class name and assembly-qualified name so the failing class can be identified
        // in the log.
        Console.WriteLine(classes[clsIndex].Name + " - " + classes[clsIndex].Type.AssemblyQualifiedName);
        throw e;
      }
    }

    public bool FieldIsPublic(int fieldIndex) {
      return fields[fieldIndex].IsPublic;      
    }

    public bool FieldIsProtected(int fieldIndex) {
      FieldInfo fieldInfo = fields[fieldIndex];
      // Counts any field that is neither public nor private, so internal and protected internal
      // fields also report true here.
      return !fieldInfo.IsPublic && !fieldInfo.IsPrivate;
    }

    public bool FieldIsFinal(int fieldIndex) {
      // Only init-only (readonly) fields count as final; constants are not reported by this check.
      return fields[fieldIndex].IsInitOnly;
    }

    public int[] ClassGetDeclaredStaticFields(int clsIndex) {
      var clsInfo = classes[clsIndex];
      var fieldInfos = clsInfo.StaticFields;
			int[] fieldsIndices = new int[fieldInfos.Count];
			for(int i = 0; i < fieldInfos.Count; i++) {
				// Fields are registered together with their declaring class on first access.
				fieldsIndices[i] = GetFieldIndex(fieldInfos[i]);
			}

			return fieldsIndices;
    }

    public int[] ClassGetDeclaredInstanceFields(int clsIndex) {
      var clsInfo = classes[clsIndex];
      var fieldInfos = clsInfo.InstanceFields;
			int[] fieldsIndices = new int[fieldInfos.Count];
			for(int i = 0; i < fieldInfos.Count; i++) {
				fieldsIndices[i] = GetFieldIndex(fieldInfos[i]);
			}

			return fieldsIndices;
    }

		private int InvalidHandle(string msg) {
			Console.WriteLine("INVALID HANDLE: " + msg);
			return INVALID_HANDLE;
		}
		
		/// <summary>
		/// Returns the parent class handle, or -1 when there is none. A constructed generic parent
		/// such as "Ns.Base`1[[System.Int32, ...]]" is cut at '[' to "Ns.Base`1" and swapped for an
		/// already registered class with that exact full name; otherwise the constructed parent
		/// itself is registered.
		/// </summary>
		public int ClassGetParent(int clsIndex) {
			var clsInfo = classes[clsIndex];
			var parentClsInfo = clsInfo.Parent;
			if(parentClsInfo != null && parentClsInfo.Type.IsGenericType && parentClsInfo.Type.GetGenericArguments().Length > 0) {
				var name = parentClsInfo.Type.FullName;
				// Full names of types that still contain unbound generic parameters are null, so
				// these are left as they are.
				if(name != null) {
					var typeInGenericsTypeStyle = name.Substring(0, name.IndexOf('[')).Replace('/', '.');
					foreach(var k in classes.GetKeys<int>()) {
						if(classes[k].Type.FullName != null && classes[k].Type.FullName.Equals(typeInGenericsTypeStyle)) {
							parentClsInfo = classes[k];
							break;
						}
					}
				}
			}
			if(parentClsInfo != null) {
				return GetClassIndex(parentClsInfo);
			}

			return INVALID_HANDLE;
		}
		
		/// <summary>
		/// Maps a class to its assembly handle, preferring an assembly already registered under the
		/// same short name. An unseen assembly is registered here, so this can create new assembly
		/// handles.
		/// </summary>
		public int ClassGetImage(int clsIndex) {
			int asmIndex;
			if(classes.ContainsKey(clsIndex)) {
				var asmInfo = new AssemblyInfo(classes[clsIndex].Type.Assembly);
				if(!assemblies.ContainsKey(asmInfo)) {
					var shortName = getShortName(asmInfo.Assembly.GetName().FullName);
					if(shortName != null) {
						if(assembliesByShortName.ContainsKey(shortName)) {
							asmInfo = assembliesByShortName[shortName];
						}
						else {
							assemblies.Add(assemblies.Count, asmInfo);
							assembliesByName.Add(asmInfo.Assembly.GetName().FullName, asmInfo);
							assembliesByShortName.Add(shortName, asmInfo);
						}
					}
				}
				asmIndex = assemblies[asmInfo];
			}
			else {
				asmIndex = InvalidHandle("ClassGetImage(" + clsIndex + ")");
			}

			return asmIndex;
		}
		
		/// <summary>
		/// Tries each registered assembly in handle order, each with a fresh visited list, and
		/// returns the first hit. The loop rereads Count, so assemblies registered by dependency
		/// loading during the search are also tried.
		/// </summary>
		public int FindClass(int asmIndex, string clsName, string pkgName) {
			int clsIndex = INVALID_HANDLE;
			for(int i = 0; i < assemblies.Count; i++) {
				var ci = FindClassImpl(i, clsName, pkgName, new List<int>());
				if(ci != INVALID_HANDLE) {
					clsIndex = ci;
					break;
				}
			}
			if(clsIndex == INVALID_HANDLE) {
				Console.WriteLine("Could not find class: " + clsName + " under package " + pkgName + " in any known assembly.");
			}
			return clsIndex;
		}
		
		/// <summary>
		/// Any exception counts as "not found", so one unloadable dependency does not abort the
		/// whole search.
		/// </summary>
		private int FindClassImpl(int asmIndex, string clsName, string pkgName, List<int> visited) {
			try {
				return FindClassImplSub(asmIndex, clsName, pkgName, visited);
			} catch(Exception) {
				return INVALID_HANDLE;
			}
		}

		/// <summary>
		/// Depth-first search: the assembly is marked visited before its dependencies are followed,
		/// which stops reference cycles. Package "System.Collections" and class "List`1" give
		/// "System.Collections.List`1", and every '/' becomes '.'.
		/// </summary>
		private int FindClassImplSub(int asmIndex, string clsName, string pkgName, List<int> visited) {
			visited.Add(asmIndex);
			var asm = assemblies[asmIndex].Assembly;
			string fqn;
			if (pkgName != null && pkgName.Length > 0)
				fqn = new StringBuilder(pkgName).Append('.').Append(clsName).Replace('/', '.').ToString();
			else 
				fqn = clsName.Replace('/', '.');
			var type = asm.GetType(fqn);
			if(type != null) {
				var clsInfo = AddIfNeeded(new ClassInfo(type));
				return classes[clsInfo];
			}
			foreach(var d in GetDependencies(asmIndex)) {
				if(!visited.Contains(d)) {
					var dependeeClsIndex = FindClassImpl(d, clsName, pkgName, visited);
					if(dependeeClsIndex != INVALID_HANDLE) {
						return dependeeClsIndex;
					}
				}
			}
			return INVALID_HANDLE;
		}
		
		/// <summary>
		/// Loads and registers every referenced assembly once per assembly and caches their
		/// handles. If one load throws, nothing is cached, so the next call tries again.
		/// </summary>
		private int[] GetDependencies(int asmIndex) {
			if(!dependencies.ContainsKey(asmIndex)) {
				var asm = assemblies[asmIndex].Assembly;
				var referencedAssms = new List<int>();
				foreach(var an in asm.GetReferencedAssemblies()) {
					var refAsm = FindOrLoadImage(an.FullName);
					var refAsmIndex = FindImage(refAsm);
					referencedAssms.Add(refAsmIndex);
				}
				dependencies.Add(asmIndex, referencedAssms.ToArray());
			}
			return dependencies[asmIndex];
		}
		
		private void AddIfNeeded(MethodInfo mi) {
			// The declaring class is registered first, so every method with a handle also has a
			// class handle.
			AddIfNeeded(mi.DeclaringClass);
			if(!methods.ContainsKey(mi)) {
				methods.Add(methods.Count, mi);
			}
		}
		
    private void AddIfNeeded(AttributeInfo ai) {
      if(!attributes.ContainsKey(ai)) {
        // Attribute handles are also allocated in order of first appearance, starting from the
        // map's current count.
        attributes.Add(ai, attributes.Count);
      }
    }
		
		private void AddIfNeeded(FieldInfo fi) {
			AddIfNeeded(fi.DeclaringClass);
			if(!fields.ContainsKey(fi)) {
				fields.Add(fi, fields.Count);
			}
		}
		
		/// <summary>
		/// Registers a class and returns the ClassInfo to use for lookups, which may differ from
		/// the argument. When the class's assembly is unknown but a same-short-name assembly is
		/// registered, the class is looked up by name there and that equivalent is returned without
		/// registering the argument. Callers must therefore index classes with the returned value.
		/// </summary>
		private ClassInfo AddIfNeeded(ClassInfo clsInfo) {
      if(!classes.ContainsKey(clsInfo)) {
        AssemblyInfo asmInfo = new AssemblyInfo(clsInfo.Type.Assembly);
        ClassInfo equivalentCi = null;
				if(!assemblies.ContainsKey(asmInfo)) {
					var shortName = getShortName(asmInfo.Assembly.GetName().FullName);
          if(shortName != null) {
						if(assembliesByShortName.ContainsKey(shortName)) {
							asmInfo = assembliesByShortName[shortName];
              // tweak for the cases where the CoreLib names and local names differ because in CoreLib everything is under namespace System or a subnamespace and locally they're whatever
              var className = clsInfo.Name;
              var packageName = "";
              // Name "System/String" splits at the last '/' into class "String" and package
              // "System", which FindClass joins back into "System.String".
              var i = clsInfo.Name.LastIndexOf('/');
              if(i >= 0) {
                className = clsInfo.Name.Substring(i + 1);
                packageName = clsInfo.Name.Substring(0, i);
              }
              int equivalentClassIndex = FindClass(assemblies[asmInfo], className, packageName);
              if(equivalentClassIndex != INVALID_HANDLE) {
                equivalentCi = classes[equivalentClassIndex];
              }
						}
						else {
              // A short name seen for the first time registers the new assembly under all three
              // maps before the class itself is added.
              assemblies.Add(assemblies.Count, asmInfo);
              assembliesByName.Add(asmInfo.Assembly.GetName().FullName, asmInfo);
              assembliesByShortName.Add(shortName, asmInfo);                            
            }                          
					}					
				}
        if(equivalentCi == null) {
          classes.Add(classes.Count, clsInfo);
        }
        else {
          clsInfo = equivalentCi;
        }
      }
 
      return clsInfo;
		}
		
		private int GetClassIndex(ClassInfo clsInfo) {
			// Uses the returned equivalent, because the passed ClassInfo may never have been added
			// to the map.
			var equivalentClsInfo = AddIfNeeded(clsInfo);
			return classes[equivalentClsInfo];
		}
		
		private int GetFieldIndex(FieldInfo fieldInfo) {
			AddIfNeeded(fieldInfo);
			return fields[fieldInfo];
		}
		
		public bool MethodIsClassConstructor(int methodIndex) {
      try {
        return methods[methodIndex].isClassConstructor;
      } catch(Exception e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
      
		}
		
		public bool MethodIsSynchronized(int methodIndex) {
      
      try
      {
        return methods[methodIndex].isSynchronized;
      }
      catch (Exception e)
      {
        Console.WriteLine(e.StackTrace);
        throw e;
      }
      
		}

    public int MethodGetReturnType(int methodIndex) {
      // Return types are registered lazily and may resolve to an equivalent class in a
      // same-short-name assembly.
      var ri = methods[methodIndex].ReturnType;
      ClassInfo retTypeCI = AddIfNeeded(ri);      
      return classes[retTypeCI];      
    }

    public int MethodGetNumberOfParameters(int methodIndex) {
			
      try {
        return methods[methodIndex].NumberOfParameters;
      } catch(Exception e) {
        Console.WriteLine(e.StackTrace);
        throw e;
      } 
    }

    public string MethodGetName(int methodIndex) {
      return methods[methodIndex].Name;
    }

    /// <summary>
    /// Unknown handles give null instead of throwing.
    /// </summary>
    public string ClassGetName(int clsIndex) {
      string name;
      if(classes.ContainsKey(clsIndex)) {
        name = classes[clsIndex].Name;
      }
      else {
        name = null;
      }
      return name;
    }

    public bool ClassIsPublic(int clsIndex) {
      return classes[clsIndex].IsPublic;
    }

    public bool ClassIsPrimitive(int clsIndex) {
      return classes[clsIndex].IsPrimitive;
    }

    public bool ClassIsReference(int clsIndex) {
      // Reports IsByRef, meaning by-reference types such as those of ref parameters, not whether
      // the type is a class.
      return classes[clsIndex].IsByRef;
    }

    /// <summary>
    /// Pairs with WithGetNumParams, WithGetParam and WithGetBase, which read the generic arguments
    /// and generic definition of the same class.
    /// </summary>
    public bool ClassIsWith(int clsIndex) {
      return classes[clsIndex].IsGeneric;
    }

    public bool ClassIsTypeVar(int clsIndex) {
      return classes[clsIndex].IsGenericParameter;
    }

    public bool ClassIsAbstract(int clsIndex) {
      return classes[clsIndex].IsAbstract;
    }    

    public bool ClassIsInterface(int clsIndex) {
			return classes[clsIndex].IsInterface;
		}
		
    public bool ClassIsArray(int clsIndex) {
      return classes[clsIndex].IsArray;
    }

    public bool ClassIsPointer(int clsIndex) {
      return classes[clsIndex].IsPointer;
    }    

    public byte[] MethodGetBytecode(int methodIndex) {
      // GetMethodBody is null for methods without IL, such as abstract or extern ones, so those
      // give null here.
      MethodBody body = methods[methodIndex].Method.GetMethodBody();
      if(body != null) {
        return body.GetILAsByteArray();
      } else {
        return null;
      }
		}
		
    public bool MethodIsStatic(int methodIndex) {
      return methods[methodIndex].IsStatic;
    }

    public bool MethodIsPrivate(int methodIndex) {
      return methods[methodIndex].IsPrivate;
    }

    public bool MethodIsInit(int methodIndex) {
      return methods[methodIndex].IsInit;
    }

    public bool MethodIsFinal(int methodIndex) {
			return methods[methodIndex].IsFinal;
		}
		
    public bool MethodIsAbstract(int methodIndex) {		
			return methods[methodIndex].IsAbstract;
		}
		
		public bool MethodIsPublic(int methodIndex) {
			return methods[methodIndex].IsPublic;
		}
		
    public int MethodGetAccessMask(int methodIndex) {
      return methods[methodIndex].GetAccessMask();
    }

    /// <summary>
    /// Array element types, by-ref referents and pointer referents all go through the shared
    /// GetElementType.
    /// </summary>
    public int ArrayGetElement(int arrayClsIndex) {
      return GetElementType(arrayClsIndex);
    }

    public int MethodGetHeaderSize(int methodIndex) {
      return methods[methodIndex].HeaderSize;
    }

		// we don't produce handler locations as they're somewhat difficult to retrieve meaningfully under .NET
		// and are redundant under the ASM because they are available as labels anyway
		public Common.ExceptionEntry[] MethodGetHandlers(int methodIndex) {
			// Stays null only when no method has been registered at all; otherwise the array holds
			// one entry per clause of the method.
			Common.ExceptionEntry[] handlers = null;
			
      if(methods.Count > 0) {
        var entries = methods[methodIndex].ExceptionEntries;
        handlers = new Common.ExceptionEntry[entries.Count];
        for(int i = 0; i < handlers.Length; i++) {
          var e = entries[i];
          string handlingType;
          int catchTypeToken = -1, filterOffset = -1;
					// Flags are tested in the order Filter, Finally, Fault; a clause with none of
					// these flags is a plain typed catch.
					if((e.Flags & ExceptionHandlingClauseOptions.Filter) == ExceptionHandlingClauseOptions.Filter) {
						handlingType = "FILTER";
						filterOffset = e.FilterOffset;
					}
					else if((e.Flags & ExceptionHandlingClauseOptions.Finally) == ExceptionHandlingClauseOptions.Finally) {
            handlingType = "FINALLY";
          }
          else if((e.Flags & ExceptionHandlingClauseOptions.Fault) == ExceptionHandlingClauseOptions.Fault) {
            handlingType = "FAULT";
          }
          else {
						handlingType = "CATCH";
						
						// that's an assumption but seems to hold for now (and can easily be turned into an actual lookup table if need be)
						// like PDB, ASM prepends "L_CLASS_" to exception tokens, so the source token makes it from .NET to Java intact		
						catchTypeToken = e.CatchType.MetadataToken;					
						// The catch type is registered so that it has a class handle to store next
						// to its token.
						var ci = AddIfNeeded(new ClassInfo(e.CatchType));						
						// The first class handle stored for a token is kept for all later methods
						// that use the same token value.
						if(!exceptionTokens.ContainsKey(catchTypeToken)) {
							exceptionTokens.Add(catchTypeToken, classes[ci]);
						}
          }

					// catchTypeToken stays -1 for non-catch clauses, and filterOffset is -1 for
					// every clause kind except filters.
					handlers[i] = new Common.ExceptionEntry(handlingType, catchTypeToken,
						e.TryOffset, e.TryLength,
						filterOffset, e.HandlerOffset, e.HandlerLength);
        }
      }

			return handlers;
		}

    public int MethodGetParameterType(int methodIndex, int paramIndex) {
      // Registers the parameter type directly rather than through AddIfNeeded, so no
      // same-short-name equivalent is substituted and the type's assembly is not registered here.
      ClassInfo ci = methods[methodIndex].GetParameterType(paramIndex);
      if(!classes.ContainsKey(ci)) {
        classes.Add(classes.Count, ci);
      }

      return classes[ci];
    }

    public string PrimitiveGetName(int index) {
      return classes[index].Name;
    }

    public int WithGetParam(int clsIndex, int paramIndex) {
      // Generic arguments are read straight from the reflection Type, so e.g. paramIndex 1 of
      // Dictionary<string,int> yields the handle for Int32.
      Type el = classes[clsIndex].Type.GetGenericArguments()[paramIndex];
      var genTypeInfo = AddIfNeeded(new ClassInfo(el));
      return classes[genTypeInfo];
    }

    public int RefGetReferrent(int clsIndex) {
      return GetElementType(clsIndex);
    }

    public string ResolveStringToken(int methodIndex, int token) {
      // String tokens from the method's IL are scoped to its module, so they are resolved through
      // that module.
      return methods[methodIndex].Method.Module.ResolveString(token);
    }

    public int WithGetNumParams(int clsIndex) {      
      return classes[clsIndex].Type.GetGenericArguments().Length;
    }

    public int MethodGetDeclaringClass(int methodIndex) {
      var ci = AddIfNeeded( new ClassInfo(methods[methodIndex].Method.DeclaringType));
      return classes[ci];
    }

    /// <summary>
    /// Second attempt: keeps the declaring type's generic arguments but drops the method's own.
    /// Errors are swallowed and give null.
    /// </summary>
    private System.Reflection.FieldInfo ResolveFieldTokenOnFail1(int methodIndex, int token) {
      var mi = methods[methodIndex];
      System.Reflection.FieldInfo finfo = null;
      try {
        finfo = mi.Method.Module.ResolveField(token, mi.Method.DeclaringType.GetGenericArguments(), new Type[0]);
      } catch(System.NotSupportedException) {
      } catch(System.BadImageFormatException) {
      } catch(System.ArgumentException) {
      } 
      return finfo;
    }

    /// <summary>
    /// Last attempt: no generic context at all; null when the token still cannot be resolved.
    /// </summary>
    private System.Reflection.FieldInfo ResolveFieldTokenOnFail2(int methodIndex, int token) {
      var mi = methods[methodIndex];
      System.Reflection.FieldInfo finfo = null;
      try {
        finfo = mi.Method.Module.ResolveField(token);
      } catch(System.NotSupportedException) {
      } catch(System.BadImageFormatException) {
      } catch(System.ArgumentException) {
      } 
      return finfo;
    }

    private System.Reflection.MethodBase ResolveMethodTokenOnFail1(int methodIndex, int token) {
      var mi = methods[methodIndex];
      System.Reflection.MethodBase minfo = null;
      try {
        minfo = mi.Method.Module.ResolveMethod(token, mi.Method.DeclaringType.GetGenericArguments(), new Type[0]);
      } catch(System.NotSupportedException) {
      } catch(System.BadImageFormatException) {
      } catch(System.ArgumentException) {
      }
      return minfo;
    }

    private System.Reflection.MethodBase ResolveMethodTokenOnFail2(int methodIndex, int token) {
      var mi = methods[methodIndex];
      System.Reflection.MethodBase minfo = null;
      try {
        minfo = mi.Method.Module.ResolveMethod(token);
      } catch(System.NotSupportedException) {
      } catch(System.BadImageFormatException) {
      } catch(System.ArgumentException) {
      }
      return minfo;
    }
    
    /// <summary>
    /// Resolves a method token in three attempts with less generic context each time, then
    /// registers the result and caches the handle per (method, token). A failure is cached as -1
    /// too, so it is not retried until ClearCaches.
    /// </summary>
    public int ResolveMethodToken(int methodIndex, int token) {
      int mi;

      var mtk = new MethodTokenKey(methodIndex, token);
      if(methodTokensCache.ContainsKey(mtk)) {
        mi = methodTokensCache[mtk];
      }
      else {
        MethodInfo originalMethodInfo = methods[methodIndex];
        System.Reflection.MethodBase gmi = null;

        try {
          gmi = originalMethodInfo.Method.Module.ResolveMethod(token, originalMethodInfo.Method.DeclaringType.GetGenericArguments(), originalMethodInfo.Method.GetGenericArguments());
        } catch(ArgumentException) {
          // this exception will mostly be thrown for generic types, because Reflection is naive when it comes to NET generics...
          // so, I provide an alternative
        } catch(System.BadImageFormatException) {
          // this exception will be thrown for methods defined into non-CLI runtime CLI-compliant assemblies, like the JVM's SDK
          // so, I provide an alternative
        } catch(System.NotSupportedException) {
          // those generics again...
        }
        if(gmi == null) {
          gmi = ResolveMethodTokenOnFail1(methodIndex, token);
        }
        if(gmi == null) {
          gmi = ResolveMethodTokenOnFail2(methodIndex, token);
        }
        
        if(gmi == null) {
          mi = InvalidHandle("ResolveMethodToken(" + methodIndex + token + ")");
        }
        else {
          // The target's declaring class is registered first so its full method lists can be
          // filled before the resolved method is added.
          var actualCi = AddIfNeeded(new ClassInfo(gmi.DeclaringType));          
          var actualClsIndex = classes[actualCi];
          // to ensure actual methods are added to the driver as those obtained from Reflection need not be the same instances as produced in ClassInfo
          ClassGetDeclaredStaticMethods(actualClsIndex);
          ClassGetDeclaredInstanceMethods(actualClsIndex);
          
          // A new wrapper is built around the resolved method; AddIfNeeded finds an existing entry
          // if one matches, so the earlier handle is reused.
          MethodInfo actualMI = new MethodInfo(gmi, gmi.DeclaringType);

          AddIfNeeded(actualMI);
          mi = methods[actualMI];
        }
        methodTokensCache.Add(mtk, mi);
      }
      
      return mi;
    }

    /// <summary>
    /// Uses the same three-step fallback as ResolveMethodToken, but results are not cached, so
    /// every call resolves again.
    /// </summary>
    public int ResolveFieldToken(int methodIndex, int token) {
      int fi;
      var mi = methods[methodIndex];
      System.Reflection.FieldInfo finfo = null;
      try {
        finfo = mi.Method.Module.ResolveField(token, mi.Method.DeclaringType.GetGenericArguments(), mi.Method.GetGenericArguments());
      } catch(ArgumentException) {
        // see ResolveMethodToken() for the rationale                         
      } catch(System.BadImageFormatException) {
      } catch(System.NotSupportedException) {
      }

      if(finfo == null) {
        finfo = ResolveFieldTokenOnFail1(methodIndex, token);
      }
      if(finfo == null) {
        finfo = ResolveFieldTokenOnFail2(methodIndex, token);
      }

      if(finfo == null) {
        fi=InvalidHandle("ResolveField(" + methodIndex + "," + token + ")");
      } else {
        // Registers the field together with its declaring class and returns its field handle.
        FieldInfo fInfo = new FieldInfo(finfo);
        AddIfNeeded(fInfo);
        fi=fields[fInfo];
      }
	    return fi;
    }

    public bool FieldIsStatic(int fieldIndex) {
      return fields[fieldIndex].IsStatic;
    }

    public int FieldGetType(int fieldIndex) {
      // Field types are registered lazily and may resolve to an equivalent class in a
      // same-short-name assembly.
      var fi = fields[fieldIndex].Type;
      ClassInfo fieldTypeCI = AddIfNeeded(fi);
      return classes[fieldTypeCI];
    }

    public int FieldDeclaringClass(int fieldIndex) {
      var ci = AddIfNeeded(fields[fieldIndex].DeclaringClass);
      return classes[ci];
    }

    public bool ClassIsValueType(int clsIndex) {
      return classes[clsIndex].IsValueType;
    }

    public int MethodGetLocalVariableType(int methodIndex, int localIndex) {
			ClassInfo localCi = methods[methodIndex].GetLocalVariableType(localIndex);
			// A local slot the method wrapper cannot type yields -1 and a logged message instead
			// of throwing.
			if(localCi == null) {
				return InvalidHandle("MethodGetLocalVariableType(" + methodIndex + "," + localIndex + ")");
			}
      localCi = AddIfNeeded(localCi);
			return classes[localCi];
    }

    public string FieldGetName(int fieldIndex) {
      return fields[fieldIndex].Name;
    }

		/// <summary>
		/// Catch types recorded by MethodGetHandlers are answered first from exceptionTokens,
		/// whatever the method handle; other tokens go through the same three-step fallback as
		/// methods and fields and are not cached.
		/// </summary>
		public int ResolveTypeToken(int methodIndex, int token) {
      int ti;
			if(exceptionTokens.ContainsKey(token)) {
				ti = exceptionTokens[token];
			}
			else {
        var mi = methods[methodIndex];
        Type ty = null;
        try {
          ty = mi.Method.Module.ResolveType(token, mi.Method.DeclaringType.GetGenericArguments(), mi.Method.GetGenericArguments());
        } catch(System.ArgumentOutOfRangeException) {
        } catch(System.ArgumentException) {
        } catch(System.BadImageFormatException) {
        } catch(System.NotSupportedException) {
        }
        if (ty == null) {
          ty = ResolveTypeOnFail1(methodIndex, token);
        }
        if (ty == null) {
          ty = ResolveTypeOnFail2(methodIndex, token);
        }        
        if(ty == null) {
          ti = InvalidHandle("ResolveType(" + methodIndex + "," + token + ")");
        }
        else {
          var ci = AddIfNeeded(new ClassInfo(ty));
          ti = classes[ci];
        }
      }

      return ti;
    }

    private Type ResolveTypeOnFail1(int methodIndex, int token) {
      var mi = methods[methodIndex];
      System.Type ty = null;
      try {
        ty = mi.Method.Module.ResolveType(token, mi.Method.DeclaringType.GetGenericArguments(), new Type[0]);        
      } catch(System.NotSupportedException) {
      } catch(System.BadImageFormatException) {
      } catch(System.ArgumentOutOfRangeException) {
      } catch(System.ArgumentException) {
      }
      return ty;
    }

    private Type ResolveTypeOnFail2(int methodIndex, int token) {
      var mi = methods[methodIndex];
      System.Type ty = null;
      try {
        ty = mi.Method.Module.ResolveType(token);
      } catch(System.NotSupportedException) {
      } catch(System.BadImageFormatException) {
      } catch(System.ArgumentOutOfRangeException) {
      } catch(System.ArgumentException) {
      }

      return ty;
    }

    public int WithGetBase(int index) {
      // Yields the open definition, e.g. List<int> gives List<>; GetGenericTypeDefinition throws
      // for non-generic types, so call this only on generic classes.
      Type retBase = classes[index].Type.GetGenericTypeDefinition();
      var genTypeInfo = AddIfNeeded(new ClassInfo(retBase));
      return classes[genTypeInfo];
    }

    public int PointerGetReferrent(int clsIndex) {
      return GetElementType(clsIndex);
    }

    /// <summary>
    /// Type.GetElementType gives the element of an array, pointer or by-ref type, which is then
    /// registered like any other class.
    /// </summary>
    private int GetElementType(int clsIndex) {
			ClassInfo clsInfo = classes[clsIndex];
			var eleInfo = AddIfNeeded(new ClassInfo(clsInfo.Type.GetElementType()));
      return classes[eleInfo];
    }
    
    private string getShortName(string fullName) {
      var v = fullName.IndexOf(",");
      if (v == -1) {        
        return null;
      }
      return fullName.Substring(0,v);
    }

    /// <summary>
    /// Value key for methodTokensCache; two keys are equal when both fields match.
    /// </summary>
    private sealed class MethodTokenKey {
      private readonly int methodIndex;
      private readonly int token;

      public MethodTokenKey(int methodIndex, int token) {
        this.methodIndex = methodIndex;
        this.token = token;
      }

      public override int GetHashCode() {
        // Products can collide, e.g. (3,5) and (5,3) both hash to 15, and every key with a zero
        // field hashes to 0; Equals then tells such keys apart.
        return token * methodIndex;
      }

      public override bool Equals(object obj) {
        if(obj is MethodTokenKey) {
          var o = (MethodTokenKey)obj;
          // note we compare both the token and method index because tokens are only unique within the assembly so it's entirely possible to have multiple methods with the same token
          if(o.methodIndex == methodIndex && o.token == token) {
            return true;
          }
        }
        return false;
      }
    }
  }
}
