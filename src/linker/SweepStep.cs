/*
 * Writes the result of a link to the output directory, after marking has filled the context's
 * annotations. Root assemblies are copied as they are on disk. Every other loaded assembly has its
 * unmarked types, members, exported types and custom attributes removed, and each removed type,
 * field and method is recorded. An assembly is written only if something besides <Module> is left.
 * SweepAndWrite returns the paths it produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;
using NiceIO;

namespace AlreTro.Steps
{
    /// <summary>
    /// Removes what is not marked from every assembly but the roots, records each removal in SweepStats, and writes the
    /// roots unchanged and each other assembly with anything kept into the output directory.
    /// </summary>
    public static class SweepStep
    {
        // Returns the written files.
        public static List<NPath> SweepAndWrite(UnityLinkContext context, ICollection<AssemblyDefinition> roots, SweepStats stats, NPath output)
        {
            var written = new List<NPath>();
            foreach (var assembly in context.GetAssemblies())
            {
                // The output keeps the input's file name, and both the copy and Write replace a
                // file already there.
                var file = output.Combine(Path.GetFileName(assembly.MainModule.FileName));
                if (roots.Contains(assembly))
                {
                    // This copies the bytes on disk, so a root is never written back through
                    // Cecil.
                    File.Copy(assembly.MainModule.FileName, file, true);
                    Console.WriteLine($"{file.FileName}: root, written unchanged");
                }
                else
                {
                    var modified = new SweepStats.ModifiedAssembly(assembly.Name.Name);
                    // An assembly with nothing kept is not written, is not counted in stats and
                    // does not appear in the returned list.
                    if (!Sweep(context.Annotations, assembly, modified))
                        continue;

                    assembly.Write(file);
                    // An assembly that was written but lost nothing is left out of stats.
                    if (modified.ModifiedTypes.Count > 0)
                        stats.Assemblies.Add(modified);
                    Console.WriteLine($"{file.FileName}: {modified.ModifiedTypes.Count(t => t.Removed)} types removed, " +
                        $"{modified.ModifiedTypes.Sum(t => t.ModifiedFields.Count + t.ModifiedMethods.Count)} fields and methods removed");
                }
                written.Add(file);
            }
            return written;
        }

        // Returns whether anything is kept.
        static bool Sweep(UnityAnnotations annotations, AssemblyDefinition assembly, SweepStats.ModifiedAssembly modified)
        {
            var module = assembly.MainModule;
            // <Module> is marked so that it always survives, which is why the check at the end
            // needs more than one type.
            annotations.Mark(module.GetType("<Module>"));
            SweepTypes(annotations, module.Types, modified);
            SweepAttributes(annotations, assembly);
            SweepAttributes(annotations, module);
            // ToList takes a snapshot before removal. An exported type whose Resolve gives null is
            // never marked, so it is dropped.
            foreach (var exported in module.ExportedTypes.Where(e => !annotations.IsMarked(e.Resolve())).ToList())
                module.ExportedTypes.Remove(exported);

            // If only <Module> is left and there are no exported types, this is false and the
            // assembly is skipped.
            return module.Types.Count > 1 || module.ExportedTypes.Count > 0;
        }

        static void SweepTypes(UnityAnnotations annotations, Collection<TypeDefinition> types, SweepStats.ModifiedAssembly modified)
        {
            // ToList takes a snapshot, because types are removed from the collection inside the
            // loop.
            foreach (var type in types.ToList())
            {
                var kept = annotations.IsMarked(type);
                // Members are stripped even from a type that is about to be removed, so a removed
                // type's record also lists its unmarked fields and methods. Removed properties and
                // events are not recorded.
                var fields = RemoveUnmarked(annotations, type.Fields);
                var methods = RemoveUnmarked(annotations, type.Methods);
                RemoveUnmarked(annotations, type.Properties);
                RemoveUnmarked(annotations, type.Events);
                // An unmarked type is always recorded. A kept type is recorded only if it lost at
                // least one field or method.
                if (!kept || fields.Count + methods.Count > 0)
                    modified.ModifiedTypes.Add(new SweepStats.ModifiedType(type.FullName, !kept, fields, methods));

                // Nested types are swept first, so each one gets its own flat record in the same
                // list even when its declaring type is removed.
                SweepTypes(annotations, type.NestedTypes, modified);
                if (!kept)
                {
                    types.Remove(type);
                    continue;
                }

                // A property that survives may point at an accessor that was just removed. An
                // accessor that is missing or unmarked is cleared; a missing one is null, and null
                // is never marked.
                foreach (var property in type.Properties)
                {
                    if (!annotations.IsMarked(property.GetMethod))
                        property.GetMethod = null;
                    if (!annotations.IsMarked(property.SetMethod))
                        property.SetMethod = null;
                }
                // Attributes are swept on every provider that MarkStep.AttributeProviders gives
                // for the type and each of its members.
                foreach (var member in MarkStep.TypeAndMembers(type))
                {
                    foreach (var provider in MarkStep.AttributeProviders(member))
                        SweepAttributes(annotations, provider);
                }
            }
        }

        /// <summary>
        /// This handles fields, methods, properties and events alike. It returns one Removed=true
        /// record per removed member, named by its FullName.
        /// </summary>
        static List<SweepStats.ModifiedMember> RemoveUnmarked<T>(UnityAnnotations annotations, Collection<T> members) where T : MemberReference
        {
            var removed = members.Where(m => !annotations.IsMarked(m)).ToList();
            var modified = removed.Select(m => new SweepStats.ModifiedMember(m.FullName, true)).ToList();
            foreach (var member in removed)
                members.Remove(member);
            return modified;
        }

        static void SweepAttributes(UnityAnnotations annotations, ICustomAttributeProvider provider)
        {
            // This returns before reading CustomAttributes on a provider that has none.
            if (!provider.HasCustomAttributes)
                return;

            // A custom attribute stays only if that attribute object itself was marked.
            foreach (var ca in provider.CustomAttributes.Where(a => !annotations.IsMarked(a)).ToList())
                provider.CustomAttributes.Remove(ca);
        }
    }
}
