/*
 * Builds a table of engine module assemblies keyed by managed assembly name, and answers lookups
 * against it. Initialize gathers candidate assemblies from the facade's references, from the
 * modules.asset entries and from loaded assemblies the context flags as engine modules. For each
 * assembly it then merges three dependency sources: its own non-core references, the asset's
 * listed dependencies and a few hardcoded pairs. It registers one EngineModule per assembly.
 * Resolve matches the assembly name, while ResolveByNativeName scans for the native (asset) name.
 * Both return null until Initialize has filled the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Linker;

namespace AlreTro.EngineStripping
{
	public class EngineModuleResolver
	{
		/// <summary>
		/// Keyed by simple managed assembly name (e.g. UnityEngine.AudioModule); Dictionary.Add
		/// throws on a repeated name, so each assembly can be registered once.
		/// </summary>
		private readonly Dictionary<string, EngineModule> _registeredModules = new Dictionary<string, EngineModule>();

		public EngineModuleResolver()
		{
		}


		public EngineModule Resolve(string name)
		{
			// An empty string is rejected the same way as null.
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			EngineModule module;
			if (_registeredModules.TryGetValue(name, out module)) 
				return module;

			return null;
		}

		public EngineModule ResolveByNativeName(string name)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			// Linear scan over all registered modules; if two shared a native name, the first one
			// enumerated would win.
			return GetModules().FirstOrDefault(m => m.NativeName == name);
		}

		public IEnumerable<EngineModule> GetModules()
		{
			return _registeredModules.Values;
		}

		public void Initialize(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
		{
			var modules = BuildModuleAssemblyTable(context, unityEngineFacade, modulesAssetFile);

			foreach (var module in modules.Values)
			{
				// Keyed by simple name so the three sources merge without duplicates; the
				// assembly's own references come first, and later sources skip names already
				// present.
				var dependencies = new Dictionary<string, AssemblyNameReference>();
				foreach (var reference in module.MainModule.AssemblyReferences)
				{
					if (reference.IsCore())
						continue;

					dependencies.Add(reference.Name, reference);
				}

				var asset = FindModuleAssetForManagedAssembly(modulesAssetFile, module.Name);
				if (asset != null)
				{
					
					foreach (var dependency in asset.Dependencies)
					{
						// ResolveManagedNameFor throws if no candidate name resolves, which aborts
						// the whole Initialize.
						var name = ResolveManagedNameFor(context, dependency);
						if (dependencies.ContainsKey(name.Name))
							continue;

						dependencies.Add(name.Name, name);
					}
				}

				foreach (var custom in CustomHardcodedDependenciesFor(module, modules))
				{
					if (dependencies.ContainsKey(custom.Name))
						continue;

					dependencies.Add(custom.Name, custom);
				}

				// A module with no modules.asset entry defaults to strippable, and its native name
				// is derived from the assembly name instead.
				var engineModule = new EngineModule(module, dependencies.Values, asset == null ? true : asset.Strippable, GetModuleNativeName(asset, module));
				_registeredModules.Add(engineModule.Assembly.Name.Name, engineModule);
			}
		}

		private string GetModuleNativeName(ModuleAsset moduleInfo, AssemblyDefinition assembly)
		{
			if (moduleInfo != null)
				return moduleInfo.Name;

			var name = assembly.Name.Name;
			// E.g. UnityEngine.AudioModule loses the prefix to give AudioModule, then the suffix
			// to give Audio; a name with neither is returned unchanged.
			if (name.StartsWith("UnityEngine."))
				name = name.Substring("UnityEngine.".Length);
			if (name.EndsWith("Module")) 
				name = name.Substring(0, name.Length - "Module".Length);

			return name;
		}

		/// <summary>
		/// Facade references go in first with Add; asset entries and context assemblies only fill
		/// names not already present, so the facade's resolution wins.
		/// </summary>
		private static Dictionary<string, AssemblyDefinition> BuildModuleAssemblyTable(UnityLinkContext context, AssemblyDefinition unityEngineFacade, ModulesAssetFile modulesAssetFile)
		{
			var res = new Dictionary<string, AssemblyDefinition>();

			if (unityEngineFacade != null)
			{
				foreach (var reference in unityEngineFacade.MainModule.AssemblyReferences)
				{
					if (reference.IsCore())
						continue;

					// ResolveModuleAssembly throws on an unresolved reference, so every facade
					// reference must be resolvable.
					res.Add(reference.Name, ResolveModuleAssembly(context, reference));
				}
			}

			if (modulesAssetFile != null)
			{
				// modules.asset file modules need to be translatable to the respective UnityEngine.<Module> assemblies, and then those should all be resolved to have the full table of engine modules.
				foreach (var module in modulesAssetFile.Modules)
				{
					var name = ResolveManagedNameFor(context, module.Name);
					if (res.ContainsKey(name.Name))
						continue;
					
					res.Add(name.Name, ResolveModuleAssembly(context, name));
				}
			}
			
			// Catches modules the facade and asset file do not name, and provides the only source
			// when both are null.
			foreach (var module in context.GetAssemblies().Where(asm => asm.IsUnityEngineModule()))
			{
				if (!res.ContainsKey(module.Name.Name))
					res.Add(module.Name.Name, module);
			}
			
			return res;
		}

		/// <summary>
		/// UnityAnalyticsModule gains PerformanceReportingModule only when a stripping flag enables
		/// performance reporting or analytics and that module is in the table. UnityConnectModule
		/// gains UnityAnalyticsModule when it is in the table. Every other module yields nothing.
		/// </summary>
		private static IEnumerable<AssemblyNameReference> CustomHardcodedDependenciesFor(AssemblyDefinition module, Dictionary<string, AssemblyDefinition> allKnownModules)
		{
			AssemblyDefinition analytics;
			if (module.Name.Name == "UnityEngine.UnityAnalyticsModule")
			{
				if (LinkerOptions.EngineStrippingFlag != null && (LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnablePerformanceReporting) || LinkerOptions.EngineStrippingFlag.Contains(EngineStrippingFlags.EnableAnalytics)))
				{
					AssemblyDefinition perf;
					if (allKnownModules.TryGetValue("UnityEngine.PerformanceReportingModule", out perf))
					{
						yield return perf.Name;
						yield break;
					}
				}
				yield break;
			}

			if (module.Name.Name == "UnityEngine.UnityConnectModule")
			{
				if (allKnownModules.TryGetValue("UnityEngine.UnityAnalyticsModule", out analytics))
				{
					yield return analytics.Name;
					yield break;
				}
			}
		}

		/// <summary>
		/// Candidates in trial order; for "Audio" they are Audio, AudioModule and
		/// UnityEngine.AudioModule.
		/// </summary>
		public static IEnumerable<AssemblyNameReference> PossibleManagedAssemblyNamesFromModuleName(string name)
		{
			yield return new AssemblyNameReference(name, null);
			yield return new AssemblyNameReference($"{name}Module", null);
			yield return new AssemblyNameReference(ManagedAssemblyNameFor(name), null);
		}


		/// <summary>
		/// Returns null when no asset file was loaded; otherwise the first of the three passes that
		/// finds anything decides, so an exact name beats a suffixed one.
		/// </summary>
		public static ModuleAsset FindModuleAssetForManagedAssembly(ModulesAssetFile modulesAssetFile, AssemblyNameReference name)
		{
			if (modulesAssetFile == null)
				return null;

			var modules = modulesAssetFile.Modules;

			// First, find one with matching Name
			var c = modules.FirstOrDefault(m => m.Name == name.Name);
			if (c != null)
				return c;

			// Then one with "Module" appended to ModuleAsset Name (eg Audio => AudioModule)
			c = modules.FirstOrDefault(m => $"{m.Name}Module" == name.Name);
			if (c != null)
				return c;

			// Then one with "UnityEngine." prepended and "Module" appended (eg. Audio => UnityEngine.AudioModule)
			return modules.FirstOrDefault(m => ManagedAssemblyNameFor(m.Name) == name.Name);
		}

		private static AssemblyDefinition ResolveModuleAssembly(UnityLinkContext context, AssemblyNameReference name)
		{
			var resolved = context.Resolve(name);
			if (resolved == null)
				throw new AssemblyResolutionException(name);

			return resolved;
		}

		/// <summary>
		/// Each candidate is tried in order, and a resolution exception just moves on to the next.
		/// The first resolved assembly's own name is returned. If none resolve, the exception
		/// reports the last candidate, the UnityEngine.&lt;name&gt;Module form.
		/// </summary>
		private static AssemblyNameReference ResolveManagedNameFor(UnityLinkContext context, string moduleName)
		{
			AssemblyNameReference lastName = null;
			foreach (var possibleName in PossibleManagedAssemblyNamesFromModuleName(moduleName))
			{
				try
				{
					lastName = possibleName;
					var resolved = context.Resolve(possibleName);
					if (resolved != null)
						return resolved.Name;
				}
				catch (AssemblyResolutionException)
				{
					// Just try the next name
				}
			}

			throw new AssemblyResolutionException(lastName);
		}

		private static string ManagedAssemblyNameFor(string moduleName)
		{
			return $"UnityEngine.{moduleName}Module";
		}
	}
}
