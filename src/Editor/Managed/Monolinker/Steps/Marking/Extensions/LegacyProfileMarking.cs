/*
 * Makes every class defined in mscorlib count as instantiated. For other types it returns false,
 * which leaves the decision to the caller.
 */
using Mono.Cecil;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    public class LegacyProfileMarking : BaseMarkStepExtension
    {
        public LegacyProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool AlwaysMarkTypeAsInstantiated(TypeDefinition td, out bool value)
        {
            // IsClass is false for interfaces, so interfaces in mscorlib are not forced.
            if (td.IsClass && td.Module.Assembly.Name.Name == "mscorlib")
            {
                value = true;
                return true;
            }

            value = false;
            return false;
        }
    }
}
