/*
 * Wraps an EngineModuleResolver for one link context and guards its one-time setup. Initialize
 * reads modules.asset when the context supplies a path and runs the resolver; a second call
 * throws. GetModules demands initialization. The Resolve overloads all reduce to a simple assembly
 * name and pass straight through. The type queries treat a type as part of the engine when its
 * assembly resolves to a registered module.
 */
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
	public class EngineStrippingContext
	{
		private readonly UnityLinkContext _context;
		private readonly EngineModuleResolver _resolver;
		private bool _initialized;

		public EngineStrippingContext(UnityLinkContext context)
		{
			_context = context;
			_resolver = new EngineModuleResolver();
		}

		public void Initialize(AssemblyDefinition unityEngineFacade)
		{
			if (_initialized)
				throw new System.InvalidOperationException();

			_resolver.Initialize(_context, unityEngineFacade, GetModulesAssetFile());
			_initialized = true;
		}

		/// <summary>
		/// Both the support switch and initialization must allow it before the stripping option is
		/// consulted.
		/// </summary>
		public bool ShouldRegisterRequiredByNativeMarking
		{
			get
			{
				if (_context.DisableEngineModuleSupport)
					return false;

				if (!_initialized)
					return false;

				return _context.EnableEngineModuleStripping;
			}
		}

		public IEnumerable<EngineModule> GetModules()
		{
			if (!_initialized)
				throw new System.InvalidOperationException($"{nameof(Initialize)} must be called first");

			return _resolver.GetModules();
		}

		public bool IsMemberOfRegisteredModule(IMemberDefinition member)
		{
			return Resolve(member.DeclaringType.Module.Assembly) != null;
		}


		public bool IsMemberOfRegisteredModule(TypeDefinition type)
		{
			// Types without a module or assembly count as outside every registered module instead
			// of throwing.
			if (type.Module == null || type.Module.Assembly == null)
				return false;

			return Resolve(type.Module.Assembly) != null;
		}

		public bool IsUnityObjectInEngineModule(TypeDefinition type)
		{
			return IsMemberOfRegisteredModule(type) && MonoBehaviorUtilities.IsUnityObject(_context, type);
		}

		/// <summary>
		/// Recursively walks up the base chain and returns the nearest base that is a UnityObject
		/// in an engine module. The type itself is never tested, and a base that fails to resolve
		/// ends the walk with false.
		/// </summary>
		public bool DerivesFromUnityObjectInEngineModule(TypeDefinition type, out TypeDefinition firstBaseEngineType)
		{
			firstBaseEngineType = null;

			if (type.BaseType == null)
				return false;

			var baseType = type.BaseType.Resolve();
			if (baseType == null)
				return false;

			if (IsUnityObjectInEngineModule(baseType))
			{
				firstBaseEngineType = baseType;
				return true;
			}

			return DerivesFromUnityObjectInEngineModule(baseType, out firstBaseEngineType);
		}

		public EngineModule ResolveByNativeName(string name)
		{
			return _resolver.ResolveByNativeName(name);
		}


		public EngineModule Resolve(string name)
		{
			return _resolver.Resolve(name);
		}

		public EngineModule Resolve(AssemblyNameReference name)
		{
			return Resolve(name.Name);
		}

		public EngineModule Resolve(AssemblyDefinition assembly)
		{
			return Resolve(assembly.Name);
		}

		private ModulesAssetFile GetModulesAssetFile()
		{
			var path = _context.EngineModulesAssetFile;
			if (path != null)
			{
				// A path that is given but missing throws instead of falling back to null.
				if (!path.FileExists())
					throw new FileNotFoundException($"Could not locate modules.asset file at : {path}");

				return ModulesAssetFile.Read(path);
			}

			// There are situations in which we don't have access to the asset file, for example 
			// when we aren't performing an actual build, but for example a clean operation,
			// at which time we return null.
			return null;
		}
	}
}
