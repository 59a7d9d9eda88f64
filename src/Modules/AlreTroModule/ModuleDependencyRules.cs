/*
 * Predicates deciding whether a relation is recorded as an engine module dependency. A type, or a
 * member's declaring type, counts only when it is a UnityObject with recorded native types. A
 * module-to-module link counts except for one hardcoded pair.
 */
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
	internal static class ModuleDependencyRules
	{
		public static bool ShouldRegisterAsDependency(UnityLinkContext context, IMemberDefinition member)
		{
			if (!MonoBehaviorUtilities.IsUnityObject(context, member.DeclaringType))
				return false;

			if (!context.Annotations.EngineStripping.HasNativeRepresentation(member.DeclaringType))
				return false;

			return true;
		}

		public static bool ShouldRegisterAsDependency(UnityLinkContext context, TypeDefinition type)
		{
			if (!MonoBehaviorUtilities.IsUnityObject(context, type))
				return false;

			if (!context.Annotations.EngineStripping.HasNativeRepresentation(type))
				return false;

			return true;
		}

		public static bool ShouldRegisterAsDependency(EngineModule parent, EngineModule dependency)
		{
			// A special case here to prevent from UnityAnalytics being registered as a dependency of UnityConnect.
			if (parent.Assembly.Name.Name == "UnityEngine.UnityAnalyticsModule" && dependency.Assembly.Name.Name == "UnityEngine.UnityConnectModule")
				return false;

			return true;
		}
	}
}
