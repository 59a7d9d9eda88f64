/*
 * Adjusts marking for the DOTS profile. CompilerGeneratedAttribute is always kept, and marking
 * System.String.CreateString from mscorlib causes String to be treated as an instantiated type.
 */
using Mono.Cecil;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// This step processes assemblies based on (hardcoded) knowledge regarding usage of IL2CPP in the DOTS profile.
    /// </summary>
    public class DotsProfileMarking : BaseMarkStepExtension
    {
        public DotsProfileMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            TypeReference attr = ca.AttributeType;
            // Both the namespace and the name must match here; any other attribute falls through
            // to the base rule.
            if (attr.Namespace == "System.Runtime.CompilerServices" && attr.Name == "CompilerGeneratedAttribute")
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Every overload named CreateString triggers this.
            // MarkRequirementsForInstantiatedTypes then keeps what an instantiated String needs.
            if(method.DeclaringType.IsClass &&
               method.Name == "CreateString" &&
               method.DeclaringType.Module.Assembly.Name.Name == "mscorlib" &&
               method.DeclaringType.Name == "String" &&
               method.DeclaringType.Namespace == "System")
            {
                MarkRequirementsForInstantiatedTypes(method.DeclaringType);
            }
        }
    }
}
