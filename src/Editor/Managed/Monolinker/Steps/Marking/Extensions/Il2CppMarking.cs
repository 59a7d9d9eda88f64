using Mono.Cecil;
using Unity.IL2CPP;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// SetOption attributes are always kept.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (CompilerServicesSupport.IsSetOptionAttribute(ca))
            {
                value = true;
                return true;
            }

            // With this option on, ContextStaticAttribute is always dropped, whether or not
            // anything uses it. With the option off, the base step decides.
            if (Context.KeepUsedAttributeTypesOnly)
            {
                // The runtime has hardcoded intrinsics that rely on fields marked with ContextStaticAttribute.
                // The UnityEngine.MatchCaps, UnityEngine.MatchCaps/<FindByFileID>c__FirstParameterLessEnumerable`1,
                // and UnityEngine.<>c__DisplayClass15_0 types all have ContextStaticAttributes which do not matter
                // if ContextStaticAttribute is collected. Therefore, always strip attributes from these types
                if (ca.AttributeType.FullName == "System.ContextStaticAttribute")
                {
                    value = false;
                    return true;
                }
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }
}
