/*
 * Collects linker-side facts about engine modules and feeds them into a BuildReport. Scene type
 * data is split into two kinds. Native-only or editor types in an engine module become native
 * dependencies of the module found by native name. Types with managed information are resolved to
 * TypeDefinitions and remembered together with their scene entries. Separate tables hold native
 * type names per module, force-excluded names, members required by native code and marked modules.
 * Later queries such as HasNativeRepresentation, IsTypeInScene and RegisterDependency read those
 * tables. Module lookups go through the context's EngineStripping and find nothing until its
 * resolver is initialized.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using AlreTro.EngineStripping.Reporting;
using UnityEditorInternal;

namespace AlreTro.EngineStripping
{

	class EngineStrippingAnnotations
	{
		private readonly UnityLinkContext _context;
		/// <summary>
		/// Providers are kept per module in registration order; registering the same provider twice
		/// stores it twice.
		/// </summary>
		private readonly Dictionary<EngineModule, List<ICustomAttributeProvider>> _requiredByNative = new Dictionary<EngineModule, List<ICustomAttributeProvider>>();
		private readonly HashSet<EngineModule> _markedModules = new HashSet<EngineModule>();
		/// <summary>
		/// One type can collect several scene entries, e.g. when it appears in more than one scene.
		/// </summary>
		private readonly Dictionary<TypeDefinition, List<EditorToLinkerData.TypeInSceneData>> _managedTypeToSceneDataTable = new Dictionary<TypeDefinition, List<EditorToLinkerData.TypeInSceneData>>();
		private readonly BuildReport _report = new BuildReport();
		/// <summary>
		/// Keys must be in the form BuildReport.KeyName.For gives for a module, and entries in the
		/// form it gives for a type, since HasNativeRepresentation looks both up that way.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> _nativeTypes = new Dictionary<string, HashSet<string>>();
		/// <summary>
		/// Holds native names, compared against EngineModule.NativeName by IsForceExcludedModule.
		/// </summary>
		private readonly HashSet<string> _forceExcludeModules = new HashSet<string>();

		public EngineStrippingAnnotations(UnityLinkContext context)
		{
			_context = context;
		}

		public BuildReport Report => _report;

		public IEnumerable<TypeDefinition> TypesInScenes => _managedTypeToSceneDataTable.Keys;

		public void AddTypeInScene(EditorToLinkerData.TypeInSceneData typeInSceneData)
		{
			// Types with no managed side are recorded only as native dependencies of their module
			// and never enter the managed type table.
			if ((typeInSceneData.IsNativeOnly() || typeInSceneData.IsEditorType()) && typeInSceneData.IsTypeInEngineModule())
			{
				// Missing or unknown module names are logged at low importance and skipped rather
				// than thrown, unlike the managed branch below.
				if (string.IsNullOrEmpty(typeInSceneData.moduleName))
				{
					_context.LogMessage(MessageImportance.Low, $"Ignoring type in scene, no module name : `{typeInSceneData}`");
					return;
				}

				var module = _context.EngineStripping.ResolveByNativeName(typeInSceneData.moduleName);
				if (module == null)
				{
					_context.LogMessage(MessageImportance.Low, $"Ignoring type in scene, unable to resolve module : `{typeInSceneData.moduleName}` for `{typeInSceneData}`");
					return;
				}

				_report.AddNativeDependency(module, typeInSceneData);
				return;
			}

			if (typeInSceneData.HasManagedTypeInformation())
			{
				// The recorded name may carry a file extension, e.g. Foo.dll, so it is trimmed to
				// Foo before resolving.
				var assembly = _context.Resolve(Path.GetFileNameWithoutExtension(typeInSceneData.managedAssemblyName));
				if (assembly == null)
				{
					throw new InvalidOperationException($"Failed to resolve assembly of type in scene information for : [{typeInSceneData.managedAssemblyName}] {typeInSceneData.fullManagedTypeName}");
				}
				
				var type = assembly.MainModule.GetType(typeInSceneData.fullManagedTypeName);
				
				// [TypeForwardedTo] only fixes things that are publicly exported, thusly the type must be public in order to have any reference.
				if (type == null && assembly.MainModule.HasExportedTypes)
				{
					var exportedType = assembly.MainModule.ExportedTypes.FirstOrDefault(t => t.FullName == typeInSceneData.fullManagedTypeName);
					
					type = exportedType?.Resolve();
				}

				// Reached when neither a defined type nor a resolvable exported type matches the
				// full name.
				if (type == null)
					throw new InvalidOperationException($"Failed to resolve type for type in scene information : [{typeInSceneData.managedAssemblyName}] {typeInSceneData.fullManagedTypeName}");

				if (!_managedTypeToSceneDataTable.TryGetValue(type, out var data))
					_managedTypeToSceneDataTable[type] = data = new List<EditorToLinkerData.TypeInSceneData>();

				data.Add(typeInSceneData);

				if(typeInSceneData.IsTypeInEngineModule())
				{
					// The same type can be reported once per scene entry, because each call passes
					// its own scene data.
					var module = _context.EngineStripping.ResolveByNativeName(typeInSceneData.moduleName);
					_report.AddManagedDependency(module, type, typeInSceneData);
				}
			}
		}

		public void AddNativeType(EditorToLinkerData.NativeTypeData data)
		{
			if (!_nativeTypes.TryGetValue(data.module, out var list))
				_nativeTypes[data.module] = list = new HashSet<string>();

			list.Add(data.name);
		}

		public void AddForceIncludeModule(string name)
		{
			var module = _context.EngineStripping.ResolveByNativeName(name);
			// Mark adds the module to the marked set, the tracer and the report; the custom
			// dependency gives the report a reason for its inclusion.
			Mark(module);
			RegisterCustomDependency(module, "Force included module", null);
		}

		public void AddForceExcludeModule(string name)
		{
			_forceExcludeModules.Add(name);
		}

		public bool IsForceExcludedModule(EngineModule engineModule)
		{
			return _forceExcludeModules.Contains(engineModule.NativeName);
		}

		/// <summary>
		/// On true, usedByModules lists the distinct modules named by entries that lie in an engine
		/// module; it can be empty when no entry does. On false it is null.
		/// </summary>
		public bool IsTypeInScene(TypeDefinition type, out EngineModule[] usedByModules)
		{
			if (_managedTypeToSceneDataTable.TryGetValue(type, out var data))
			{
				usedByModules = data
					.Where(item => item.IsTypeInEngineModule())
					.Select(item => _context.EngineStripping.ResolveByNativeName(item.moduleName))
					.Distinct()
					.ToArray();

				return true;
			}

			usedByModules = null;
			return false;
		}

		public bool HasNativeRepresentation(TypeDefinition type)
		{
			// Three steps: the type's assembly must be a registered module, that module must have
			// recorded native types, and the type's key must be among them.
			var module = _context.EngineStripping.Resolve(type.Module.Assembly.Name.Name);
			if (module == null)
				return false;

			if (!_nativeTypes.TryGetValue(BuildReport.KeyName.For(module), out var nativeTypes))
				return false;

			return nativeTypes.Contains(BuildReport.KeyName.For(type));
		}

		public void RegisterRequiredByNative(EngineModule module, ICustomAttributeProvider provider)
		{
			if (!_requiredByNative.TryGetValue(module, out var attributes))
				_requiredByNative[module] = attributes = new List<ICustomAttributeProvider>();

			attributes.Add(provider);
		}

		public IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersFor(EngineModule module)
		{
			if (_requiredByNative.TryGetValue(module, out var attributes))
				return attributes;

			return Enumerable.Empty<ICustomAttributeProvider>();
		}

		public bool IsModuleMarked(EngineModule module)
		{
			return _markedModules.Contains(module);
		}

		public IEnumerable<EngineModule> MarkedModules()
		{
			return _markedModules;
		}

		/// <summary>
		/// The set ignores repeats, but the tracer and report are called again on every Mark.
		/// </summary>
		public void Mark(EngineModule module)
		{
			_markedModules.Add(module);
			_context.Tracer.AddDependency(module, true);
			Report.AddModule(module);
		}

		public void RegisterDependency(TypeDefinition requiredBy)
		{
			var module = _context.EngineStripping.Resolve(requiredBy.Module.Assembly);
			RegisterDependency(module, requiredBy);
		}

		public void RegisterDependency(EngineModule module, TypeDefinition requiredBy)
		{
			// Without scene data a single dependency with null scene info is reported; otherwise
			// one is reported per scene entry.
			var info = GetSceneInfo(requiredBy);
			if (info == null)
			{
				_report.AddManagedDependency(module, requiredBy, null);
				return;
			}
			
			foreach(var sceneInfo in GetSceneInfo(requiredBy))
				_report.AddManagedDependency(module, requiredBy, sceneInfo);
		}

		public void RegisterDependency(EngineModule module, EngineModule requiredBy)
		{
			if (ModuleDependencyRules.ShouldRegisterAsDependency(module, requiredBy))
				_report.AddModuleDependency(module, requiredBy);
		}

		public void RegisterCustomDependency(string moduleName, string message, string icon)
		{
			// An unregistered module name is silently ignored.
			var module = _context.EngineStripping.Resolve(moduleName);
			if (module == null)
				return;

			RegisterCustomDependency(module, message, icon);
		}

		public void RegisterCustomDependency(EngineModule module, string message, string icon)
		{
			_report.AddCustomDependency(module, message, icon);
		}

		/// <summary>
		/// Returns null, not an empty list, for types never seen in a scene; RegisterDependency
		/// relies on that distinction.
		/// </summary>
		private List<EditorToLinkerData.TypeInSceneData> GetSceneInfo(TypeDefinition type)
		{
			if (_managedTypeToSceneDataTable.TryGetValue(type, out var items))
			{
				return items;
			}
			
			return null;
		}
	}
}
