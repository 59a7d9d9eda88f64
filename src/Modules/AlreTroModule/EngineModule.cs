/*
 * Describes one engine module: its assembly, the assemblies it references, whether it may be
 * stripped, and its native name, which also serves as its report key and its ToString.
 * ResolvedReferences maps the references through the context's engine stripping table and drops
 * those that are not registered modules. The extension methods classify assemblies by name and
 * list a method's overloads.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.EngineStripping
{
	public class EngineModule
	{
		public EngineModule(AssemblyDefinition assembly, IEnumerable<AssemblyNameReference> dependencies, bool strippable, string nativeName)
		{
			Assembly = assembly;
			// The sequence is copied once here, so a lazy query passed in is evaluated now and not
			// on each read.
			Dependencies = dependencies.ToArray();
			Strippable = strippable;
			NativeName = nativeName;
		}

		public AssemblyDefinition Assembly { get; }
		public AssemblyNameReference[] Dependencies { get; }
		public bool Strippable { get; }
		public string NativeName { get; }

		// The dependencies that are registered engine modules.
		public IEnumerable<EngineModule> ResolvedReferences(UnityLinkContext context)
		{
			return Dependencies.Select(d => context.EngineStripping.Resolve(d)).Where(m => m != null);
		}

		public override string ToString()
		{
			return NativeName;
		}
	}

	public static class EngineModuleExtensions
	{
		public static bool IsCore(this AssemblyNameReference name)
		{
			return AssemblyUtils.IsCore(name.Name);
		}

		public static bool IsUnityEngineModule(this AssemblyDefinition assembly)
		{
			// Example: UnityEngine.AudioModule matches, because it has the prefix UnityEngine. and
			// the suffix Module; UnityEngine alone does not match.
			return assembly.Name.Name.StartsWith("UnityEngine.") && assembly.Name.Name.EndsWith("Module");
		}

		// The other methods of the same name in its type.
		public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
		{
			// The method itself is excluded, so a method with no overloads yields an empty
			// sequence.
			return method.DeclaringType.Methods.Where(m => m.Name == method.Name && m != method);
		}
	}
}
