// Stand-in for Mono's linker library (namespace Mono.Linker): the LinkContext, Tracer and MessageImportance members this
// project calls. Assemblies are found by simple name in the search directories and loaded once each, and the context is
// Cecil's assembly resolver, so that resolving any reference gives the very definitions that are marked, swept and written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
    public enum MessageImportance
    {
        High,
        Normal,
        Low
    }

    public class LinkContext : IAssemblyResolver
    {
        readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();
        readonly List<string> _directories = new List<string>();

        public Tracer Tracer { get; } = new Tracer();

        public void AddSearchDirectory(string directory) => _directories.Add(directory);

        public AssemblyDefinition[] GetAssemblies() => _assemblies.Values.ToArray();

        public TypeDefinition GetType(string fullName) =>
            _assemblies.Values.Select(a => a.MainModule.GetType(fullName)).FirstOrDefault(t => t != null);

        // A file path loads that file (and its folder joins the search directories); a name is looked up. Null when missing.
        public AssemblyDefinition Resolve(string name)
        {
            if (!File.Exists(name))
                return Resolve(new AssemblyNameReference(name, null));

            AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(name)));
            return Load(name);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            if (_assemblies.TryGetValue(name.Name, out var assembly))
                return assembly;

            var file = _directories.SelectMany(d => new[] { ".dll", ".exe" }.Select(e => Path.Combine(d, name.Name + e))).FirstOrDefault(File.Exists);
            return file == null ? null : Load(file);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters) => Resolve(name);

        AssemblyDefinition Load(string file)
        {
            var assembly = AssemblyDefinition.ReadAssembly(file, new ReaderParameters { AssemblyResolver = this });
            if (!_assemblies.ContainsKey(assembly.Name.Name))
                _assemblies[assembly.Name.Name] = assembly;
            return _assemblies[assembly.Name.Name];
        }

        public void LogMessage(MessageImportance importance, string message) => Console.WriteLine(message);

        public void Dispose()
        {
        }
    }

    // Records what depends on what: a dependency added without a source comes from the innermost pushed scope.
    public class Tracer
    {
        readonly Stack<object> _scopes = new Stack<object>();

        public List<KeyValuePair<object, object>> Dependencies { get; } = new List<KeyValuePair<object, object>>();

        public void AddDirectDependency(object source, object target) => Dependencies.Add(new KeyValuePair<object, object>(source, target));

        public void AddDependency(object target, bool marked)
        {
            if (marked)
                AddDirectDependency(_scopes.Count > 0 ? _scopes.Peek() : null, target);
        }

        public IDisposable PushScoped(object scope)
        {
            _scopes.Push(scope);
            return new Scope(_scopes);
        }

        sealed class Scope : IDisposable
        {
            readonly Stack<object> _scopes;

            public Scope(Stack<object> scopes)
            {
                _scopes = scopes;
            }

            public void Dispose() => _scopes.Pop();
        }
    }
}
