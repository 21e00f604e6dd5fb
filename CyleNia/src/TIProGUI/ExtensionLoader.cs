using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CyleNia.Extensions;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Finds the extensions beside the program: every DLL that references the program and has a
    /// public static GetExtensions(object mainProgram). Each object that call returns and that
    /// is an IMainInit gets MainInit() once all are loaded. One extension that fails is logged
    /// and the others still load.
    /// </summary>
    public static class ExtensionLoader
    {
        public const string ENTRY_POINT = "GetExtensions";

        public static List<IMainInit> Load(IEnumerable<string> dllFiles, object mainProgram)
        {
            string programName = typeof(ExtensionLoader).Assembly.GetName().Name;
            List<IMainInit> found = new List<IMainInit>();
            foreach (string file in dllFiles)
            {
                try
                {
                    // Only the names are read first, so libraries that are not extensions are
                    // never loaded into the program.
                    AssemblyName name = AssemblyName.GetAssemblyName(file);
                    if (name.Name == programName)
                        continue;
                    Assembly assembly = Assembly.LoadFrom(file);
                    if (!assembly.GetReferencedAssemblies().Any(r => r.Name == programName))
                        continue;
                    foreach (Type type in LoadableTypes(assembly))
                    {
                        MethodInfo entry = type.GetMethod(ENTRY_POINT, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object) }, null);
                        if (null == entry)
                            continue;
                        IEnumerable extensions = entry.Invoke(null, new[] { mainProgram }) as IEnumerable;
                        List<IMainInit> inits = null == extensions ? new List<IMainInit>() : extensions.OfType<IMainInit>().ToList();
                        found.AddRange(inits);
                        if (inits.Count > 0)
                            GuiEnvironment.LogMessage("Extension loaded: " + type.FullName + " from " + Path.GetFileName(file));
                    }
                }
                catch (BadImageFormatException)
                {
                    // Not a .NET assembly.
                }
                catch (Exception e)
                {
                    GuiEnvironment.LogMessage("Extension " + Path.GetFileName(file) + " could not be loaded: " + (e.InnerException ?? e).Message);
                }
            }
            foreach (IMainInit extension in found)
            {
                try
                {
                    extension.MainInit();
                }
                catch (Exception e)
                {
                    GuiEnvironment.LogMessage("Extension " + extension.GetType().FullName + " failed in MainInit: " + e.Message);
                }
            }
            return found;
        }

        /// <summary>
        /// The types of the assembly that load; under Mono a type that needs WPF does not, and
        /// it is skipped.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => null != t && t.IsPublic);
            }
        }
    }
}
