using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// A mark step extension: the step calls its hooks as it marks, and it marks through the step's callbacks.
    /// The hooks do nothing and have no opinion unless an extension overrides them.
    /// </summary>
    public abstract class BaseMarkStepExtension
    {
        readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        protected UnityLinkContext Context => _callbacks.Context;
        protected UnityAnnotations Annotations => Context.Annotations;
        protected Tracer Tracer => Context.Tracer;

        public virtual void Initialize()
        {
        }

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        public virtual void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
        }

        // Called whenever the step has nothing left to process.
        public virtual void DoAdditionalProcessing()
        {
        }

        // Returns true when the extension decides whether the attribute is kept, the decision in value.
        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td, out bool value)
        {
            value = false;
            return false;
        }

        protected void MarkType(TypeDefinition type) => _callbacks.MarkType(type);
        protected void MarkMethods(TypeDefinition type) => _callbacks.MarkMethods(type);
        protected void MarkMethod(MethodDefinition method) => _callbacks.MarkMethod(method);
        protected void MarkField(FieldDefinition field) => _callbacks.MarkField(field);
        protected void MarkProperty(PropertyDefinition property) => _callbacks.MarkProperty(property);
        protected void MarkDefaultConstructor(TypeDefinition type) => _callbacks.MarkDefaultConstructor(type);
        protected void MarkRequirementsForInstantiatedTypes(TypeDefinition type) => _callbacks.MarkRequirementsForInstantiatedTypes(type);
        protected TypeDefinition ResolveTypeDefinition(TypeReference type) => _callbacks.ResolveTypeDefinition(type);

        protected void MarkMethodIfNotNull(MethodDefinition method)
        {
            if (method != null)
                MarkMethod(method);
        }
    }
}
