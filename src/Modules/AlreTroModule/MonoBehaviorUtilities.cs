using Mono.Cecil;

namespace AlreTro.EngineStripping
{
	internal static class MonoBehaviorUtilities
	{
		// Whether the type is or derives from UnityEngine.Object.
		public static bool IsUnityObject(UnityLinkContext context, TypeDefinition type)
		{
			for (; type != null; type = type.BaseType?.Resolve())
			{
				if (type.FullName == "UnityEngine.Object")
					return true;
			}

			return false;
		}
	}
}
