using Mono.Cecil;

namespace AlreTro.Steps.ControlFlow
{
    /// <summary>
    /// What the mark step offers its extensions: the context, and marking that the step then follows through.
    /// </summary>
    public interface IMarkStepCallbacks
    {
        UnityLinkContext Context { get; }

        void MarkType(TypeDefinition type);
        void MarkMethods(TypeDefinition type);
        void MarkMethod(MethodDefinition method);
        void MarkField(FieldDefinition field);
        void MarkProperty(PropertyDefinition property);
        void MarkDefaultConstructor(TypeDefinition type);
        void MarkRequirementsForInstantiatedTypes(TypeDefinition type);
        TypeDefinition ResolveTypeDefinition(TypeReference type);
    }
}
