using NiceIO;
using System.Collections.ObjectModel;
using AlreTro.EngineStripping;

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
			Dependencies = dependencies ?? new ReadOnlyCollection<string>(new string[0]);
		}
	}
}
