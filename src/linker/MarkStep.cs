/*
 * Marks everything reachable from the roots with a worklist. A member is queued when
 * Annotations.Mark returns true for it. Processing a member marks its declaring type, the custom
 * attributes of its attribute providers, and what its signature and body reference, which can
 * queue more members. The constructor creates the extensions according to the runtime and profile
 * options, and every hook calls them in that order. Process drains the queue, releases the
 * attributes waiting on their type, lets the extensions add work, and repeats until a round leaves
 * the queue empty.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.IL2CPP.Common;
using AlreTro.Steps.ControlFlow;
using AlreTro.Steps.Marking;

namespace AlreTro.Steps
{
    /// <summary>
    /// Marks what is reachable from the roots, and calls each active extension at its hooks.
    /// </summary>
    public class MarkStep : IMarkStepCallbacks
    {
        /// <summary>
        /// Lets Ask put one extension hook, answered through an out value, to each extension in
        /// turn.
        /// </summary>
        delegate bool Question(BaseMarkStepExtension extension, out bool value);

        readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();
        readonly Queue<IMemberDefinition> _queue = new Queue<IMemberDefinition>();
        /// <summary>
        /// Guards MarkRequirementsForInstantiatedTypes so that each type's virtual methods are
        /// queued at most once.
        /// </summary>
        readonly HashSet<TypeDefinition> _instantiated = new HashSet<TypeDefinition>();
        /// <summary>
        /// The assemblies passed to MarkAssembly. MarkCustomAttributes keeps every attribute in
        /// these assemblies without asking the extensions.
        /// </summary>
        readonly HashSet<AssemblyDefinition> _roots = new HashSet<AssemblyDefinition>();
        /// <summary>
        /// The assemblies whose &lt;Module&gt; type and assembly and module attributes are already
        /// marked. This is done when the first type of each assembly is processed.
        /// </summary>
        readonly HashSet<AssemblyDefinition> _reached = new HashSet<AssemblyDefinition>();
        // With KeepUsedAttributeTypesOnly: attributes kept as soon as something else marks their type.
        readonly List<CustomAttribute> _waitingAttributes = new List<CustomAttribute>();

        public MarkStep(UnityLinkContext context)
        {
            Context = context;
            _extensions.Add(new ClassLibraryMarking(this));
            _extensions.Add(new ComMarking(this));
            _extensions.Add(new CommonRuntimeMarking(this));
            _extensions.Add(new IntPtrMarking(this));
            // Extensions are appended in this order and Ask returns the first answer, so the
            // earlier extensions take precedence on the attribute and instantiation questions.
            if (LinkerOptions.Runtime == "il2cpp")
                _extensions.Add(new Il2CppMarking(this));
            if (LinkerOptions.Profile == "legacy")
                _extensions.Add(new LegacyProfileMarking(this));
            if (LinkerOptions.Profile == "dots")
            {
                _extensions.Add(new DotsProfileMarking(this));
                _extensions.Add(new DotsRuntimeMarking(this));
            }
            if (!context.DisableEngineModuleSupport)
                _extensions.Add(new EngineStrippingMarking(this));
        }

        public UnityLinkContext Context { get; }

        // A root assembly is kept whole.
        public void MarkAssembly(AssemblyDefinition assembly)
        {
            _roots.Add(assembly);
            // Every method, field, property and event of each defined type is a root, and so is
            // the type itself.
            foreach (var member in assembly.AllDefinedTypes().SelectMany(TypeAndMembers))
                MarkRoot(member);
        }

        internal static IEnumerable<IMemberDefinition> TypeAndMembers(TypeDefinition type) =>
            type.Methods.Concat<IMemberDefinition>(type.Fields).Concat(type.Properties).Concat(type.Events).Concat(new[] { type });

        public void MarkRoot(IMemberDefinition member)
        {
            Enqueue(member);
            // A property's accessors are queued directly, because processing a property marks only
            // its type.
            if (member is PropertyDefinition property)
            {
                MarkMethod(property.GetMethod);
                MarkMethod(property.SetMethod);
            }
        }

        public void Process()
        {
            foreach (var extension in _extensions)
                extension.Initialize();

            // In this do-while, the first round runs even when the queue is empty, so
            // DoAdditionalProcessing is called at least once. The loop ends only when a full
            // round, extensions included, queues nothing.
            do
            {
                while (_queue.Count > 0)
                    ProcessMember(_queue.Dequeue());

                // ToList takes a snapshot of the matches so the list can be changed inside the
                // loop. A released attribute can queue members whose processing marks more
                // attribute types; those waiting attributes are released in the next round.
                foreach (var ca in _waitingAttributes.Where(a => Context.Annotations.IsMarked(ResolveTypeDefinition(a.AttributeType))).ToList())
                {
                    _waitingAttributes.Remove(ca);
                    MarkCustomAttribute(ca);
                }

                foreach (var extension in _extensions)
                    extension.DoAdditionalProcessing();
            } while (_queue.Count > 0);
        }

        public void MarkType(TypeDefinition type) => Enqueue(type);
        public void MarkMethod(MethodDefinition method) => Enqueue(method);
        public void MarkField(FieldDefinition field) => Enqueue(field);
        public void MarkProperty(PropertyDefinition property) => Enqueue(property);

        public void MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
        }

        /// <summary>
        /// Without a parameterless instance constructor this passes null, which Enqueue ignores.
        /// </summary>
        public void MarkDefaultConstructor(TypeDefinition type) => MarkMethod(type.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));

        // An instantiated type keeps all its virtual methods.
        public void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            // HashSet.Add returns false for a type already handled, so repeat calls do nothing.
            if (!_instantiated.Add(type))
                return;

            MarkType(type);
            foreach (var method in type.Methods.Where(m => m.IsVirtual))
                MarkMethod(method);
        }

        public TypeDefinition ResolveTypeDefinition(TypeReference type) => type?.Resolve();

        // The providers whose custom attributes the marking decides on and the sweep removes.
        internal static IEnumerable<ICustomAttributeProvider> AttributeProviders(IMemberDefinition member)
        {
            // Example: for a generic method Foo<T>(int x), this yields the method, T, its return
            // type and x.
            yield return member;
            if (member is IGenericParameterProvider generic)
                foreach (var parameter in generic.GenericParameters)
                    yield return parameter;
            if (member is TypeDefinition type)
                foreach (var implementation in type.Interfaces)
                    yield return implementation;
            if (member is MethodDefinition method)
            {
                yield return method.MethodReturnType;
                foreach (var parameter in method.Parameters)
                    yield return parameter;
            }
        }

        void Enqueue(IMemberDefinition member)
        {
            // Null members are dropped here, so callers may pass definitions that did not resolve.
            if (member != null && Context.Annotations.Mark(member))
                _queue.Enqueue(member);
        }

        bool? Ask(Question question)
        {
            foreach (var extension in _extensions)
            {
                // The first extension whose hook returns true decides. A null result means that no
                // extension answered.
                if (question(extension, out var value))
                    return value;
            }
            return null;
        }

        void ProcessMember(IMemberDefinition member)
        {
            // The member's module decides whether its attributes count as coming from a root
            // assembly.
            var module = ((MemberReference)member).Module;
            // A member pulls in its declaring type. For a top-level type this is null and is
            // ignored.
            MarkType(member.DeclaringType);
            foreach (var provider in AttributeProviders(member))
                MarkCustomAttributes(provider, module);

            switch (member)
            {
                case TypeDefinition type:
                    ProcessType(type);
                    break;
                case MethodDefinition method:
                    ProcessMethod(method);
                    break;
                case FieldDefinition field:
                    MarkTypeReference(field.FieldType);
                    foreach (var extension in _extensions)
                        extension.DoAdditionalFieldProcessing(field);
                    break;
                case PropertyDefinition property:
                    MarkTypeReference(property.PropertyType);
                    break;
                case EventDefinition evt:
                    MarkTypeReference(evt.EventType);
                    MarkMethod(evt.AddMethod);
                    MarkMethod(evt.RemoveMethod);
                    MarkMethod(evt.InvokeMethod);
                    break;
            }
        }

        void ProcessType(TypeDefinition type)
        {
            if (_reached.Add(type.Module.Assembly))
            {
                MarkType(type.Module.GetType("<Module>"));
                MarkCustomAttributes(type.Module.Assembly, type.Module);
                MarkCustomAttributes(type.Module, type.Module);
            }

            MarkTypeReference(type.BaseType);
            foreach (var implementation in type.Interfaces)
                MarkTypeReference(implementation.InterfaceType);
            MarkConstraints(type);
            MarkMethod(type.GetStaticConstructor());
            // The layout of a value type or a type with explicit or sequential layout is kept, and so are an enum's values.
            if (type.IsValueType || !type.IsAutoLayout)
            {
                // Example: a struct keeps all its instance fields but not its statics. An enum
                // keeps its instance value field and also its static constants.
                foreach (var field in type.Fields.Where(f => !f.IsStatic || type.IsEnum))
                    MarkField(field);
            }

            foreach (var extension in _extensions)
                extension.DoAdditionalTypeProcessing(type);

            // A value type always counts as instantiated; any other type counts only when an
            // extension answers yes.
            if (type.IsValueType || Ask((BaseMarkStepExtension e, out bool v) => e.AlwaysMarkTypeAsInstantiated(type, out v)) == true)
                MarkRequirementsForInstantiatedTypes(type);
        }

        void ProcessMethod(MethodDefinition method)
        {
            MarkTypeReference(method.ReturnType);
            foreach (var parameter in method.Parameters)
                MarkTypeReference(parameter.ParameterType);
            MarkConstraints(method);
            foreach (var overridden in method.Overrides)
                MarkMethodReference(overridden, false);
            // GetBaseMethod returns the method itself when the method overrides nothing.
            MarkMethod(method.GetBaseMethod());

            // An accessor brings in the property or event that owns it, so a used getter keeps its
            // property.
            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
            {
                MarkProperty(method.DeclaringType.Properties.FirstOrDefault(p => p.GetMethod == method || p.SetMethod == method));
                Enqueue(method.DeclaringType.Events.FirstOrDefault(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method));
            }

            if (method.HasBody)
            {
                foreach (var variable in method.Body.Variables)
                    MarkTypeReference(variable.VariableType);
                foreach (var handler in method.Body.ExceptionHandlers)
                    MarkTypeReference(handler.CatchType);
                foreach (var instruction in method.Body.Instructions)
                {
                    switch (instruction.Operand)
                    {
                        case TypeReference type:
                            MarkTypeReference(type);
                            break;
                        case MethodReference callee:
                            // Only newobj instantiates the callee's declaring type. A plain call
                            // to a base constructor does not.
                            MarkMethodReference(callee, instruction.OpCode.Code == Code.Newobj);
                            break;
                        case FieldReference field:
                            // The field's declaring type is marked through its reference, so the
                            // generic arguments of a field on a generic instance are marked too.
                            MarkTypeReference(field.DeclaringType);
                            MarkField(field.Resolve());
                            break;
                    }
                }
            }

            foreach (var extension in _extensions)
                extension.DoAdditionalMethodProcessing(method);
            // The body hooks run after every extension's method hook, and only for methods that
            // have a body.
            if (method.HasBody)
            {
                foreach (var extension in _extensions)
                    extension.DoAdditionalMethodBodyProcessing(method.Body);
            }
        }

        void MarkConstraints(IGenericParameterProvider provider)
        {
            foreach (var parameter in provider.GenericParameters)
            {
                foreach (var constraint in parameter.Constraints)
                    MarkTypeReference(constraint.ConstraintType);
            }
        }

        // Unresolvable references are skipped.
        void MarkTypeReference(TypeReference type)
        {
            // Generic parameters are skipped. A modified type marks both its modifier and its
            // element. A generic instance marks its arguments, then leaves the switch so the
            // instance is resolved to its definition. Other specifications, such as arrays and
            // pointers, recurse into their element. Example: List<int[]> marks int and then the
            // resolved List`1.
            switch (type)
            {
                case null:
                case GenericParameter _:
                    return;
                case IModifierType modified:
                    MarkTypeReference(modified.ModifierType);
                    MarkTypeReference(modified.ElementType);
                    return;
                case GenericInstanceType generic:
                    foreach (var argument in generic.GenericArguments)
                        MarkTypeReference(argument);
                    break;
                case TypeSpecification specification:
                    MarkTypeReference(specification.ElementType);
                    return;
            }
            MarkType(type.Resolve());
        }

        void MarkMethodReference(MethodReference method, bool instantiates)
        {
            MarkTypeReference(method.DeclaringType);
            if (method is GenericInstanceMethod generic)
            {
                foreach (var argument in generic.GenericArguments)
                    MarkTypeReference(argument);
            }

            var definition = method.Resolve();
            MarkMethod(definition);
            // DeclaringType here belongs to the resolved definition, so newobj on a generic
            // instance instantiates the open generic type.
            if (instantiates && definition != null)
                MarkRequirementsForInstantiatedTypes(definition.DeclaringType);
        }

        // In a root every attribute is kept. Elsewhere the first extension that answers decides; else the attribute is
        // kept, unless only attributes whose type is used are kept.
        void MarkCustomAttributes(ICustomAttributeProvider provider, ModuleDefinition module)
        {
            if (!provider.HasCustomAttributes)
                return;

            foreach (var ca in provider.CustomAttributes)
            {
                // Ask returns null when no extension answers.
                var keep = _roots.Contains(module.Assembly) ? true : Ask((BaseMarkStepExtension e, out bool v) => e.ShouldMarkCustomAttribute(ca, provider, out v));
                // Example: with KeepUsedAttributeTypesOnly, an undecided attribute waits while an
                // explicit yes is kept at once. Without the option, an undecided attribute is
                // kept. A no always drops the attribute.
                if (keep == null && Context.KeepUsedAttributeTypesOnly)
                    _waitingAttributes.Add(ca);
                else if (keep != false)
                    MarkCustomAttribute(ca);
            }
        }

        void MarkCustomAttribute(CustomAttribute ca)
        {
            // Returns early when Annotations.Mark returns false, so the attribute's references are
            // walked only after a true result.
            if (!Context.Annotations.Mark(ca))
                return;

            MarkMethodReference(ca.Constructor, false);
            try
            {
                var type = ResolveTypeDefinition(ca.AttributeType);
                // Type arguments, such as a typeof(Foo) passed to an attribute, are marked through
                // the argument's value.
                foreach (var argument in ca.ConstructorArguments.Concat(ca.Fields.Concat(ca.Properties).Select(n => n.Argument)))
                {
                    MarkTypeReference(argument.Type);
                    MarkTypeReference(argument.Value as TypeReference);
                }
                // A named property keeps its setter and a named field keeps the field. Both are
                // looked up by name on the attribute type only, not on its base types.
                foreach (var named in ca.Properties)
                    MarkMethod(type?.Properties.FirstOrDefault(p => p.Name == named.Name)?.SetMethod);
                foreach (var named in ca.Fields)
                    MarkField(type?.Fields.FirstOrDefault(f => f.Name == named.Name));
            }
            catch (ResolutionException)
            {
                // The arguments name an enum that cannot be resolved.
            }
        }
    }
}
