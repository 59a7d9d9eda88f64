/*
 * Runs the linker from start to finish. It parses the options, then loads the root assemblies and,
 * breadth first, every referenced assembly the context can resolve. It then marks, sweeps and
 * writes. The engine stripping setup and the members required by native code are queued before the
 * roots, and one Process call drains everything. The output directory receives the engine report
 * and, optionally, troubleshooting link.xml files from before and after the sweep. The exit code
 * is 1 on any exception or failed verification, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using UnityEditorInternal;
using AlreTro.Diagnostic;
using AlreTro.EngineStripping;
using AlreTro.Steps;

namespace AlreTro
{
    /// <summary>
    /// The start: loads the roots and what they reference, marks, sweeps and writes, then writes what was asked for.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                LinkerOptions.Parse(args);
                return Run();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"AlreTroLinker: {e.Message}");
                return 1;
            }
        }

        static int Run()
        {
            var context = new UnityLinkContext();
            LinkerOptions.IncludeDirectories.ForEach(context.AddSearchDirectory);
            var roots = LinkerOptions.IncludeAssemblies.Select(file => context.Resolve(file)).ToList();
            var loaded = new HashSet<AssemblyDefinition>(roots);
            var pending = new Queue<AssemblyDefinition>(roots);
            while (pending.Count > 0)
            {
                // The loaded set enqueues each assembly once, so reference cycles still end the
                // loop. Unresolved references are only logged.
                foreach (var reference in pending.Dequeue().Modules.SelectMany(m => m.AssemblyReferences))
                {
                    var assembly = context.Resolve(reference);
                    if (assembly == null)
                        context.LogMessage(Mono.Linker.MessageImportance.Low, $"Ignoring missing assembly {reference.FullName}");
                    else if (loaded.Add(assembly))
                        pending.Enqueue(assembly);
                }
            }

            var markStep = new MarkStep(context);
            // Taken before marking, and used after Process to write the report.
            var stripping = context.Annotations.EngineStripping;
            // With engine module support disabled, both this preparation and the report are
            // skipped.
            if (!context.DisableEngineModuleSupport)
                PrepareEngineStripping(context, markStep);
            // The members required by native code are queued before the root assemblies, and
            // everything is processed in the single Process call.
            MarkRequiredByNativeCode(context, markStep);
            roots.ForEach(markStep.MarkAssembly);
            markStep.Process();

            var output = Path.GetFullPath(LinkerOptions.OutputDirectory).ToNPath();
            var troubleshooting = output.Combine(PreserveGenerator.LinkXmlTroubleshootingDirectoryName);
            Directory.CreateDirectory(output);
            if (!context.DisableEngineModuleSupport)
                stripping.Report.Write(output.Combine("LinkerToEditorData.json"));
            if (LinkerOptions.GenerateLinkXmlForTroubleshooting)
            {
                Directory.CreateDirectory(troubleshooting.Combine(PreserveGenerator.LinkXmlTroubleshootingPerAssemblyDirectoryName));
                // The Input files are written before the sweep, from all the loaded assemblies.
                WriteLinkXmls<AssemblyDefinition>(troubleshooting, "Input", context.GetAssemblies(), a => a.Name.Name, PreserveGenerator.WritePreservations, PreserveGenerator.WritePreservations);
            }

            var stats = new SweepStats();
            // The sweep follows the context's marks. It returns the paths of the written files,
            // which Verify checks later.
            var written = SweepStep.SweepAndWrite(context, roots, stats, output);
            if (LinkerOptions.GenerateLinkXmlForTroubleshooting)
                WriteLinkXmls<SweepStats.ModifiedAssembly>(troubleshooting, "Removed", stats.Assemblies, a => a.Name, PreserveGenerator.WritePreservations, PreserveGenerator.WritePreservations);

            return LinkerOptions.Verify ? Verify(written) : 0;
        }

        // The UnityEngine facade and modules.asset make the module table; the editor's data and the modules that cannot be
        // stripped feed the annotations; the types in scenes are roots, since the scenes create them.
        static void PrepareEngineStripping(UnityLinkContext context, MarkStep markStep)
        {
            var stripping = context.Annotations.EngineStripping;
            // FirstOrDefault passes null when no assembly named UnityEngine was loaded.
            context.EngineStripping.Initialize(context.GetAssemblies().FirstOrDefault(a => a.Name.Name == "UnityEngine"));
            if (LinkerOptions.EditorDataFile != null)
            {
                var data = EditorToLinkerData.Read(LinkerOptions.EditorDataFile);
                foreach (var type in data.typesInScenes)
                    stripping.AddTypeInScene(type);
                foreach (var type in data.allNativeTypes)
                    stripping.AddNativeType(type);
                foreach (var module in data.forceIncludeModules)
                    stripping.AddForceIncludeModule(module);
                foreach (var module in data.forceExcludeModules)
                    stripping.AddForceExcludeModule(module);
            }

            // Modules that cannot be stripped are marked and reported with a custom reason and no
            // icon.
            foreach (var module in context.EngineStripping.GetModules().Where(m => !m.Strippable))
            {
                stripping.Mark(module);
                stripping.RegisterCustomDependency(module, "Module is not strippable", null);
            }

            // Scene types count as created, so all their virtual methods are queued.
            foreach (var type in stripping.TypesInScenes)
                markStep.MarkRequirementsForInstantiatedTypes(type);
        }

        // Members of engine modules that native code calls: registered for their module, to be kept with it, or else roots.
        static void MarkRequiredByNativeCode(UnityLinkContext context, MarkStep markStep)
        {
            foreach (var assembly in context.GetAssemblies())
            {
                var module = context.EngineStripping.Resolve(assembly);
                // Assemblies that are neither registered modules nor named like engine modules are
                // skipped. An assembly named like a module but not registered continues with a
                // null module.
                if (module == null && !assembly.IsUnityEngineModule())
                    continue;

                var members = assembly.AllDefinedTypes().SelectMany(MarkStep.TypeAndMembers);
                // Attributes are matched by full name, so the attribute type never needs to be
                // resolved.
                foreach (var member in members.Where(m => m.CustomAttributes.Any(a => a.AttributeType.FullName == "UnityEngine.Scripting.RequiredByNativeCodeAttribute")))
                {
                    // Each such member is either registered with its module through the
                    // annotations or marked now as a root.
                    if (context.EngineStripping.ShouldRegisterRequiredByNativeMarking)
                        context.Annotations.EngineStripping.RegisterRequiredByNative(module, member);
                    else
                        markStep.MarkRoot(member);
                }
            }
        }

        // Members and types-only link.xmls, one for all the assemblies and one per assembly.
        static void WriteLinkXmls<T>(NPath directory, string kind, ICollection<T> assemblies, Func<T, string> name, Action<NPath, IEnumerable<T>, bool> writeAll, Action<NPath, T, bool> writeOne)
        {
            // Example: kind Input gives InputMembers.xml and InputTypes.xml, plus
            // Foo.InputMembers.xml and Foo.InputTypes.xml in the per-assembly directory for an
            // assembly named Foo.
            foreach (var typesOnly in new[] { false, true })
            {
                var file = $"{kind}{(typesOnly ? "Types" : "Members")}.xml";
                writeAll(directory.Combine(file), assemblies, typesOnly);
                foreach (var assembly in assemblies)
                    writeOne(directory.Combine(PreserveGenerator.LinkXmlTroubleshootingPerAssemblyDirectoryName, $"{name(assembly)}.{file}"), assembly, typesOnly);
            }
        }

        static int Verify(IEnumerable<NPath> written)
        {
            var profile = new RuntimeProfile(LinkerOptions.Profile);
            // A missing pedump is not a failure: verification is skipped and the exit code stays
            // 0.
            if (!PeVerifier.Available(profile))
            {
                Console.WriteLine("pedump not found: the written assemblies are not verified");
                return 0;
            }

            var failed = 0;
            foreach (var file in written)
            {
                var result = PeVerifier.Run(file, profile);
                if (result.ExitCode == 0)
                    continue;

                // Every file is checked even after a failure, and any failure makes the exit code
                // 1.
                failed++;
                Console.WriteLine($"Verification of {file} failed:{Environment.NewLine}{result.StdOut}{result.StdErr}");
            }
            return failed == 0 ? 0 : 1;
        }
    }
}
