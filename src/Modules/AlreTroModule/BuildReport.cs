/*
 * Collects the engine modules found to be used and, for each module, the reasons it is kept, then
 * writes them as indented JSON. Modules are added once, in the order they are seen. Reasons are
 * grouped per module by kind and name, so a repeated reason only widens its scene list. Write
 * emits every added module, with an empty list when it has no reasons, and leaves out null fields
 * such as a missing icon or scene list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Newtonsoft.Json;
using UnityEditorInternal;

namespace AlreTro.EngineStripping.Reporting
{
	/// <summary>
	/// Each used engine module with the reasons it is used, written for the editor as JSON.
	/// </summary>
	public class BuildReport
	{
		private readonly List<EngineModule> _modules = new List<EngineModule>();
		/// <summary>
		/// Reasons may be recorded for a module never passed to AddModule. Write reads only the
		/// modules in _modules, so such reasons are not written.
		/// </summary>
		private readonly Dictionary<EngineModule, List<Dependency>> _dependencies = new Dictionary<EngineModule, List<Dependency>>();

		public class Dependency
		{
			public string kind;
			public string name;
			public string[] scenes;
			public string icon;
		}

		public static class KeyName
		{
			public static string For(EngineModule module)
			{
				return module.NativeName;
			}

			public static string For(TypeDefinition type)
			{
				return type.Name;
			}
		}

		public void AddModule(EngineModule module)
		{
			if (module != null && !_modules.Contains(module))
				_modules.Add(module);
		}

		public void AddNativeDependency(EngineModule module, EditorToLinkerData.TypeInSceneData typeInScene)
		{
			Add(module, new Dependency { kind = "NativeTypeInScene", name = typeInScene.nativeClass, scenes = typeInScene.scenes });
		}

		public void AddManagedDependency(EngineModule module, TypeDefinition type, EditorToLinkerData.TypeInSceneData typeInScene)
		{
			// typeInScene may be null for a managed type that no scene places. The scenes field
			// then stays null and is dropped from the JSON.
			Add(module, new Dependency { kind = "ManagedType", name = type.FullName, scenes = typeInScene?.scenes });
		}

		public void AddModuleDependency(EngineModule module, EngineModule requiredBy)
		{
			Add(module, new Dependency { kind = "Module", name = KeyName.For(requiredBy) });
		}

		public void AddCustomDependency(EngineModule module, string message, string icon)
		{
			Add(module, new Dependency { kind = "Custom", name = message, icon = icon });
		}

		// One reason of a kind and name, with the scenes of all that gave it.
		private void Add(EngineModule module, Dependency dependency)
		{
			if (module == null)
				return;

			if (!_dependencies.TryGetValue(module, out var list))
				_dependencies[module] = list = new List<Dependency>();

			// Example: adding ManagedType Foo with scenes [A], then again with [A, B], leaves one
			// entry with scenes [A, B]. A later null scene list leaves that entry as it is.
			var known = list.FirstOrDefault(d => d.kind == dependency.kind && d.name == dependency.name);
			if (known == null)
				list.Add(dependency);
			else if (dependency.scenes != null)
				known.scenes = (known.scenes ?? new string[0]).Union(dependency.scenes).ToArray();
		}

		public void Write(string path)
		{
			var modules = _modules.Select(m => new { name = KeyName.For(m), dependencies = _dependencies.TryGetValue(m, out var list) ? list : new List<Dependency>() });
			var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented };
			// The anonymous objects give the top-level JSON key modules and the per-module keys
			// name and dependencies. NullValueHandling.Ignore drops the null fields of each
			// Dependency.
			File.WriteAllText(path, JsonConvert.SerializeObject(new { modules }, settings));
		}
	}
}
