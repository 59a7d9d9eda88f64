/*
 * Holds the editor's data for the linker, deserialized from JSON by field name. The arrays start
 * empty, so a file that omits a key yields an empty array. TypeInSceneData classifies one entry: a
 * missing managed type name means native only, and ToString names the entry by whichever name it
 * has.
 */
using System.IO;
using Newtonsoft.Json;

namespace UnityEditorInternal
{
	/// <summary>
	/// What the editor tells the linker, read from a JSON file with these field names.
	/// </summary>
	public class EditorToLinkerData
	{
		public TypeInSceneData[] typesInScenes = new TypeInSceneData[0];
		public NativeTypeData[] allNativeTypes = new NativeTypeData[0];
		public string[] forceIncludeModules = new string[0];
		public string[] forceExcludeModules = new string[0];

		public static EditorToLinkerData Read(string path)
		{
			return JsonConvert.DeserializeObject<EditorToLinkerData>(File.ReadAllText(path));
		}

		public class TypeInSceneData
		{
			public string managedAssemblyName;
			public string fullManagedTypeName;
			public string nativeClass;
			public string moduleName;
			public string[] scenes;

			public bool IsNativeOnly()
			{
				return string.IsNullOrEmpty(fullManagedTypeName);
			}

			public bool HasManagedTypeInformation()
			{
				// Both an assembly name and a managed type name are required, so a native-only
				// entry never counts as managed.
				return !string.IsNullOrEmpty(managedAssemblyName) && !IsNativeOnly();
			}

			public bool IsEditorType()
			{
				// The match is by prefix, so any assembly whose name starts with UnityEditor
				// counts. A null assembly name means not an editor type.
				return managedAssemblyName != null && managedAssemblyName.StartsWith("UnityEditor");
			}

			public bool IsTypeInEngineModule()
			{
				return !string.IsNullOrEmpty(nativeClass);
			}

			public override string ToString()
			{
				return IsNativeOnly() ? nativeClass : fullManagedTypeName;
			}
		}

		public class NativeTypeData
		{
			public string module;
			public string name;
		}
	}
}
