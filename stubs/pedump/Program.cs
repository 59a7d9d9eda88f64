// Stand-in for pedump, Mono's metadata and IL verifier, which Debian's mono-utils does not ship (its peverify calls a
// pedump that is not there). `pedump --verify metadata,code FILE` reads FILE with Mono.Cecil and resolves every type,
// method and field that its metadata and method bodies refer to, against the folders in MONO_PATH (PEDUMP_MONO_PATH, from the launcher) and FILE's own
// (then the running Mono's); it prints each one it cannot resolve and exits 1 when there is any.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;

static class Pedump
{
    static int Main(string[] args)
    {
        if (args.Length != 3 || args[0] != "--verify")
        {
            Console.Error.WriteLine("usage: pedump --verify metadata,code FILE");
            return 2;
        }

        var file = args[2];
        var resolver = new DefaultAssemblyResolver();
        foreach (var directory in resolver.GetSearchDirectories())
            resolver.RemoveSearchDirectory(directory);
        foreach (var directory in (Environment.GetEnvironmentVariable("PEDUMP_MONO_PATH") ?? "").Split(Path.PathSeparator).Where(d => d != ""))
            resolver.AddSearchDirectory(directory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));

        var module = ModuleDefinition.ReadModule(file, new ReaderParameters { AssemblyResolver = resolver });
        var failures = module.GetTypeReferences().Where(t => !Resolves(t.Resolve)).Select(t => $"type {t.FullName}")
            .Concat(module.GetMemberReferences().Where(m => !Resolves(m.Resolve)).Select(m => $"{(m is MethodReference ? "method" : "field")} {m.FullName}"))
            .ToList();
        foreach (var failure in failures)
            Console.WriteLine($"{file}: cannot resolve {failure}");
        return failures.Count == 0 ? 0 : 1;
    }

    static bool Resolves(Func<object> resolve)
    {
        try
        {
            return resolve() != null;
        }
        catch (AssemblyResolutionException)
        {
            return false;
        }
    }
}
