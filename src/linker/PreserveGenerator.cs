/*
 * Writes linker XML files that list types and members under a linker root with assembly, type,
 * field and method elements, either for what a sweep modified or for everything a Cecil assembly
 * defines. Each public overload opens, and overwrites, the target file, writes the root element
 * and delegates to a private writer per assembly; assemblies with nothing to list produce no
 * assembly element at all. With typesOnly each type becomes one self-closing element with
 * preserve="all"; otherwise the type element encloses one entry per field and method. Every name
 * goes through FormatForXml before it is placed in an attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
    internal static class PreserveGenerator
    {
        public const string LinkXmlTroubleshootingDirectoryName = "LinkXmlsForTroubleshooting";
        public const string LinkXmlTroubleshootingPerAssemblyDirectoryName = "PerAssembly";

        public static void WritePreservations(NPath path, IEnumerable<SweepStats.ModifiedAssembly> assemblies, bool typesOnly = false)
        {
            using (var writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                {
                    WritePreservations(writer, assembly, typesOnly);
                }
                writer.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, SweepStats.ModifiedAssembly assembly, bool typesOnly = false)
        {
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        /// <summary>
        /// Types are sorted by their own default ordering so that repeated runs write the same
        /// file.
        /// </summary>
        static void WritePreservations(System.IO.StreamWriter writer, SweepStats.ModifiedAssembly assembly, bool typesOnly)
        {
            var modifiedTypes = assembly.ModifiedTypes.ToList();
            if (modifiedTypes.Count == 0)
                return;

            // Unlike the Cecil overload, which writes Name.Name, the assembly name is written here
            // exactly as the sweep stats hold it and is not escaped.
            writer.WriteLine($"  <assembly fullname=\"{assembly.Name}\">");
            modifiedTypes.Sort();
            foreach (var modifiedType in modifiedTypes)
            {
                if (typesOnly)
                    WriteTypeOnly(writer, modifiedType);
                else
                    WriteTypeAndMembers(writer, modifiedType);
            }
            writer.WriteLine("  </assembly>");
        }

        static void WriteTypeOnly(System.IO.StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(modifiedType.CecilFullName)}\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(System.IO.StreamWriter writer, SweepStats.ModifiedType modifiedType)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(modifiedType.CecilFullName)}\">");

            // Only members the sweep removed are listed, so a type whose changes are not removals
            // yields an empty type element.
            foreach (var modifiedField in ToSortedList(modifiedType.ModifiedFields))
            {
                if (modifiedField.Removed)
                {
                    writer.WriteLine($"      <field signature=\"{FormatForXml(modifiedField.CecilFullName)}\" />");
                }
            }

            foreach (var modifiedMethod in ToSortedList(modifiedType.ModifiedMethods))
            {
                if (modifiedMethod.Removed)
                {
                    writer.WriteLine($"      <method signature=\"{FormatForXml(modifiedMethod.CecilFullName)}\" />");
                }
            }

            writer.WriteLine("    </type>");
        }

        public static void WritePreservations(NPath path, IEnumerable<AssemblyDefinition> assemblies, bool typesOnly = false)
        {
            using (var writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                foreach (var assembly in assemblies)
                {
                    WritePreservations(writer, assembly, typesOnly);
                }
                writer.WriteLine("</linker>");
            }
        }

        public static void WritePreservations(NPath path, AssemblyDefinition assembly, bool typesOnly = false)
        {
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(path))
            {
                writer.WriteLine("<linker>");
                WritePreservations(writer, assembly, typesOnly);
                writer.WriteLine("</linker>");
            }
        }

        static void WritePreservations(System.IO.StreamWriter writer, AssemblyDefinition assembly, bool typesOnly)
        {
            // Sorting by full name keeps the output stable across runs regardless of metadata
            // order.
            var types = assembly.AllDefinedTypes().OrderBy(t => t.FullName).ToList();
            if (types.Count == 0)
                return;

            writer.WriteLine($"  <assembly fullname=\"{assembly.Name.Name}\">");
            foreach (var type in types)
            {
                // The <Module> type holds module-level members and is not written out as a type
                // entry.
                if (type.Name == "<Module>")
                    continue;

                if (typesOnly)
                    WriteTypeOnly(writer, type);
                else
                    WriteTypeAndMembers(writer, type);
            }
            writer.WriteLine("  </assembly>");
        }

        static void WriteTypeOnly(System.IO.StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(type.FullName)}\" preserve=\"all\"/>");
        }

        static void WriteTypeAndMembers(System.IO.StreamWriter writer, TypeDefinition type)
        {
            writer.WriteLine($"    <type fullname=\"{FormatForXml(type.FullName)}\">");
            // Fields are ordered by short name but methods by full signature, so overloads sharing
            // a name still come out in a fixed order.
            foreach (var field in type.Fields.OrderBy(f => f.Name))
                writer.WriteLine($"      <field signature=\"{FormatForXml(field.FullName)}\" />");
            foreach (var method in type.Methods.OrderBy(m => m.FullName))
                writer.WriteLine($"      <method signature=\"{FormatForXml(method.FullName)}\" />");
            writer.WriteLine("    </type>");
        }

        /// <summary>
        /// The ampersand must be replaced first; doing it later would turn the entities just
        /// produced into &amp;amp;lt; and similar, for example "List&lt;int&gt;" becomes
        /// "List&amp;lt;int&amp;gt;" only in this order.
        /// </summary>
        static string FormatForXml(string value)
        {
            // <, >, &, ", '
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Sorts a copy, leaving the source collection as it was, using the element type's default
        /// comparer.
        /// </summary>
        static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            var list = collection.ToList();
            list.Sort();
            return list;
        }
    }
}
