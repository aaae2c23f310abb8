using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using System.Reflection;
using System.IO;

namespace SolvoZa {
    static class AssemblyManager {
        /// <summary>
        /// Filled once by the static initializer, so files added to the directory afterwards are
        /// never seen; nulls from unreadable files are dropped here.
        /// </summary>
        static AssemblyDefinition[] _assemblyDefinitions = GetAssemblyDefinitions().Where(x => x != null).ToArray();

        public static string AssembliesList {
            get {
                // Entries with a null or empty Name are left out, and the rest are joined with
                // CRLF line breaks.
                return string.Join("\r\n", AssemblyDescriptions.Where(x => !string.IsNullOrEmpty(x.Name)).Select(x => x.ToString()).ToArray());
            }
        }

        public static IList<AssemblyDescription> AssemblyDescriptions {
            get {
                // Dynamic assemblies are excluded, and they have no file location that Cecil could
                // read.
                var loadedDescriptions = AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.GlobalAssemblyCache && !x.IsDynamic).Select(x => new AssemblyDescription(x)).ToArray();

                // Each loaded assembly is read again from disk to get its reference list. A
                // reference is kept only when a cached definition has the identical full name, so
                // references to assemblies outside the directory, or with a different version, are
                // dropped.
                var referencedDescriptions = loadedDescriptions.Select(x => GetAssemblyDefinition(x.Location)).
                                                          Where(x => x != null).
                                                          SelectMany(x => x.MainModule.AssemblyReferences).
                                                          Where(x => x != null).
                                                          Select(x => _assemblyDefinitions.FirstOrDefault(y => y.FullName == x.FullName)).
                                                          Where(x => x != null).
                                                          Select(x => new AssemblyDescription(x)).
                                                          ToArray();

                var result = new List<AssemblyDescription>();
                result.AddRange(loadedDescriptions);
                result.AddRange(referencedDescriptions);
                // A referenced assembly that is also loaded appears twice before this step;
                // Distinct keeps the first occurrence, which is the loaded entry, as judged by the
                // comparer.
                return result.Distinct(new AssemblyDescriptionEqualityComparer()).ToArray();
            }
        }

        static IEnumerable<AssemblyDefinition> GetAssemblyDefinitions() {
            var entryAssembly = Assembly.GetEntryAssembly();
            var directory = new DirectoryInfo(Path.GetDirectoryName(entryAssembly.Location));
            // Every dll is yielded before any exe.
            var dlls = directory.GetFiles("*.dll", SearchOption.AllDirectories);
            foreach (var dll in dlls) {
                yield return GetAssemblyDefinition(dll.FullName);
            }
            var exes = directory.GetFiles("*.exe", SearchOption.AllDirectories);
            foreach (var exe in exes) {
                yield return GetAssemblyDefinition(exe.FullName);
            }
        }

        static AssemblyDefinition GetAssemblyDefinition(string location) {
            // Any exception, such as a file that is not a readable .NET assembly, is turned into
            // null instead of propagating.
            try {
                return AssemblyDefinition.ReadAssembly(location);
            }
            catch {
                return null;
            }
        }

        public static string GetAssemblyTitleAttribute() {
            var assembly = Assembly.GetEntryAssembly();
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            // Returns an empty string when the attribute is absent, and only the first instance is
            // used; the three helpers below follow the same pattern.
            return attributes.Length > 0 ? ((AssemblyTitleAttribute)attributes[0]).Title : "";
        }

        public static string GetAssemblyProductAttribute() {
            var assembly = Assembly.GetEntryAssembly();
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            return attributes.Length > 0 ? ((AssemblyProductAttribute)attributes[0]).Product : "";
        }

        public static string GetAssemblyCopyrightAttribute() {
            var assembly = Assembly.GetEntryAssembly();
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            return attributes.Length > 0 ? ((AssemblyCopyrightAttribute)attributes[0]).Copyright : "";
        }

        public static string GetAssemblyCompanyAttribute() {
            var assembly = Assembly.GetEntryAssembly();
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            return attributes.Length > 0 ? ((AssemblyCompanyAttribute)attributes[0]).Company : "";
        }

        public static string GetAssemblyVersionAttribute() {
            var assembly = Assembly.GetEntryAssembly();
            // Returns the assembly identity version from the assembly name, not an informational
            // or file version attribute.
            return assembly.GetName().Version.ToString();
        }
    }
}
