/*
 * Models the JSON modules.asset file: Read deserializes it with Json.NET into module entries, each
 * holding a name, a strippable flag and the names of its dependencies.
 */
using NiceIO;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace AlreTro.EngineStripping
{
	public class ModuleAsset
	{

		public readonly string Name;
		public readonly bool Strippable;
		public readonly ReadOnlyCollection<string> Dependencies;

		public ModuleAsset(string name, bool strippable, ReadOnlyCollection<string> dependencies)
		{
			Name = name;
			Strippable = strippable;
			// A missing dependency list becomes an empty collection, so EngineModuleResolver can
			// enumerate it without a null check.
			Dependencies = dependencies ?? new ReadOnlyCollection<string>(new string[0]);
		}
	}

	/// <summary>
	/// The engine's modules.asset, as JSON: {"modules":[{"name":"Audio","strippable":true,"dependencies":["Core"]}]}
	/// </summary>
	public class ModulesAssetFile
	{
		public ModuleAsset[] Modules;

		public static ModulesAssetFile Read(NPath path)
		{
			return JsonConvert.DeserializeObject<ModulesAssetFile>(File.ReadAllText(path));
		}
	}
}
