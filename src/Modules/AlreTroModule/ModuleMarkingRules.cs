using Mono.Cecil;

namespace AlreTro.EngineStripping
{
	internal static class ModuleMarkingRules
	{
		// Using a member of an engine module uses the module.
		public static bool RequiresMarkingOfModule(UnityLinkContext context, IMemberDefinition member)
		{
			return context.EngineStripping.IsMemberOfRegisteredModule(member);
		}
	}
}
