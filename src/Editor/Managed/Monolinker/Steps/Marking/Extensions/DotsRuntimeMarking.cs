/*
 * Keeps the default constructor of each processed type that is, or derives from, Unity.Entities
 * ComponentSystem or ComponentSystemBase. Types already handled are remembered so that each one is
 * processed only once.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    public class DotsRuntimeMarking : BaseMarkStepExtension
    {
        public DotsRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Only matching types are added, so a non-matching type is re-checked each time it is
        /// processed.
        /// </summary>
        readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!IsOrDerivesFromComponentSystemBase(type))
                return;

            _processed.Add(type);

            MarkDefaultConstructor(type);
        }

        internal static bool IsOrDerivesFromComponentSystemBase(TypeDefinition type)
        {
            // A null type, or a type with no base type, ends the walk with false. An unresolvable
            // base resolves to null and also ends it, so ComponentSystemBase matches only while it
            // has a base class.
            if (type?.BaseType == null)
                return false;

            if (IsComponentSystemBase(type))
                return true;

            return IsOrDerivesFromComponentSystemBase(type.BaseType.Resolve());
        }

        internal static bool IsComponentSystemBase(TypeDefinition type)
        {
            return type.Namespace == "Unity.Entities" && (type.Name == "ComponentSystem" || type.Name == "ComponentSystemBase");
        }
    }
}
