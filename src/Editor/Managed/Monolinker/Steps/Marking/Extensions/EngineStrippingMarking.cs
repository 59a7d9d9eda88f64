using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// A module is marked when a type, method or field that needs it is marked. Marking a module
    /// also marks the modules it references and keeps its RequiredByNative members. Force-excluded
    /// modules are never marked here.
    /// </summary>
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();
        readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        /// <summary>
        /// Holds members already kept as required by native code. Marking them later does not mark
        /// their module a second time.
        /// </summary>
        readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new HashSet<ICustomAttributeProvider>();

        public override void Initialize()
        {
            // NOTE: We are mutating the collection while iterating
            var markedModulesSnapshot = Context.Annotations.EngineStripping.MarkedModules().ToArray();

            foreach (EngineModule module in markedModulesSnapshot)
            {
                // We never want to automatically mark a module that's force-excluded
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                {
                    continue;
                }
                // Modules marked before this step still need their references and RequiredByNative
                // members processed.
                MarkModule(module, true);
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // We first check if the type is part of a scene, as we might be able to remove some modules -- those that are not used in any scenes
            if (Context.Annotations.EngineStripping.IsTypeInScene(type, out EngineModule[] modulesUsedInScene))
                ProcessTypeUsage(type, modulesUsedInScene);
        }

        public override void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
            // Core assemblies are not scanned, so their typeof uses and generic arguments never
            // pull in an engine module.
            if (AssemblyUtils.IsCore(body.Method.Module.Assembly))
                return;

            foreach (Instruction instr in body.Instructions)
            {
                switch (instr.OpCode.Code)
                {
                    case Code.Ldtoken:
                    {
                        // typeof(T) compiles to ldtoken. Method and field tokens, and types that
                        // cannot be resolved, give null here and are skipped.
                        TypeDefinition td = (instr.Operand as TypeReference)?.Resolve();

                        if (td == null)
                            break;

                        ProcessTypeUsage(td);

                        break;
                    }
                    case Code.Call:
                    case Code.Calli:
                    case Code.Callvirt:
                    {
                        MethodReference mr = instr.Operand as MethodReference;

                        // Only the generic arguments of a generic method instance count here. A
                        // plain call adds nothing in this pass.
                        if (mr is GenericInstanceMethod gim)
                        {
                            foreach (TypeReference genericArgument in gim.GenericArguments)
                            {
                                TypeDefinition argType = genericArgument.Resolve();

                                if (argType == null)
                                    continue;

                                ProcessTypeUsage(argType);
                            }
                        }

                        break;
                    }
                }
            }
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (NoAdditionalProcessingNeeded(method))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, method))
            {
                MarkModuleOf(method);
            }
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            if (NoAdditionalProcessingNeeded(field))
                return;

            if (ModuleMarkingRules.RequiresMarkingOfModule(Context, field))
            {
                MarkModuleOf(field);
            }
        }

        /// <summary>
        /// Catches modules marked after Initialize that MarkModule has not handled yet. Passing
        /// false means they are not marked through Mark again.
        /// </summary>
        public override void DoAdditionalProcessing()
        {
            foreach (EngineModule module in Context.EngineStripping.GetModules())
            {
                // Skip ahead if already processed
                if (_processedModules.Contains(module))
                {
                    continue;
                }

                // Skip all modules that are not used by anything
                if (!Context.Annotations.EngineStripping.IsModuleMarked(module))
                {
                    continue;
                }

                // We never want to automatically mark a module that's force-excluded
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                {
                    continue;
                }

                MarkModule(module, false);
            }
        }

        // if we already processed this custom attribute provider, we don't need to do anything, as we marked any effects of the provider already
        bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            if (_noFurtherProcessingNeeded.Contains(provider))
                return true;

            return false;
        }

        /// <summary>
        /// Non-empty scene data replaces the type's own module. Otherwise the module comes from the
        /// type's assembly, and an assembly with no engine module marks nothing.
        /// </summary>
        void MarkModuleOf(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            List<EngineModule> modulesToMark = new List<EngineModule>();

            // If no modules were passed in from the SceneData, we determine this myself from the assembly the type is coming from.
            //
            // This is VERY, VERY important, as some hooks might specify a type to be used without being part of the scene to be used.
            //
            // A good example is `UnityEngine.UI.Selectable` -> this type does not have to be a part of the scene, but will be used by
            // other types (retrieving its elements). We need to add the dependency here -> Text.dll requires UI.dll to be present in order to convert the type correctly.
            if (moduleListFromSceneData == null || moduleListFromSceneData.Length == 0)
            {
                // Determine if we have an engine module for this type at all -> we might be looking at a type that's not part of any engine (e.g. a eventHandler)
                EngineModule module = Context.EngineStripping.Resolve(type.Module.Assembly);

                if (module == null)
                    return;

                modulesToMark.Add(module);
            }
            else
            {
                modulesToMark.AddRange(moduleListFromSceneData);
            }

            foreach (EngineModule module in modulesToMark)
            {
                // We never want to automatically mark a module that's force-excluded
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                {
                    continue;
                }

                Tracer.AddDirectDependency(type, module);
                // The trace edge is always recorded. The dependency is registered only when the
                // rules allow it.
                if(ModuleDependencyRules.ShouldRegisterAsDependency(Context, type))
                    Annotations.EngineStripping.RegisterDependency(module, type);

                MarkModule(module);
            }
        }

        void MarkModuleOf(IMemberDefinition member)
        {
            EngineModule module = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);

            // We never want to automatically mark a module that's force-excluded
            if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                return;

            Tracer.AddDirectDependency(member, module);
            if(ModuleDependencyRules.ShouldRegisterAsDependency(Context, member))
                Annotations.EngineStripping.RegisterDependency(module, member.DeclaringType);

            MarkModule(module);
        }

        /// <summary>
        /// A module is added to _processedModules before its references are walked. This makes
        /// repeat calls no-ops and stops reference cycles: in A→B→A, the walk ends at the second A.
        /// </summary>
        void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            if (module == null)
                throw new System.ArgumentNullException(nameof(module));

            if (_processedModules.Contains(module))
                return;

            _processedModules.Add(module);

            if (markEngineModule)
                Context.Annotations.EngineStripping.Mark(module);

            using (Context.Tracer.PushScoped(module))
            {
                MarkModuleReferences(module, markEngineModule);
                MarkRequiredByNativeMembers(module);
            }
        }

        void MarkModuleReferences(EngineModule module, bool markEngineModule)
        {
            foreach (EngineModule referencedModule in module.ResolvedReferences(Context))
            {
                // We never want to automatically mark a module that's force-excluded
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(referencedModule))
                {
                    continue;
                }

                MarkModule(referencedModule, markEngineModule);
                Context.Annotations.EngineStripping.RegisterDependency(referencedModule, module);
            }
        }

        void MarkRequiredByNativeMembers(EngineModule module)
        {
            using (Tracer.PushScoped($"RequiredByNative in {module}"))
            {
                foreach (ICustomAttributeProvider required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                {
                    MarkRequiredByNativeMember(required);
                }
            }
        }

        /// <summary>
        /// Engine types mark their own module. Types deriving from an engine type mark the module
        /// of that engine base type. Members kept as required by native code are skipped.
        /// </summary>
        void ProcessTypeUsage(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            if (NoAdditionalProcessingNeeded(type))
                return;

            if (Context.EngineStripping.IsUnityObjectInEngineModule(type))
                MarkModuleOf(type, moduleListFromSceneData);
            else if (Context.EngineStripping.DerivesFromUnityObjectInEngineModule(type, out TypeDefinition engineBaseType))
                MarkModuleOf(engineBaseType, moduleListFromSceneData);
        }

        void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            // Recorded before the flag checks below. A field or property skipped by that flag
            // still never marks its module later.
            _noFurtherProcessingNeeded.Add(required);

            if (required is FieldDefinition field)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                MarkField(field);

                if(ModuleDependencyRules.ShouldRegisterAsDependency(Context, field))
                    Context.Annotations.EngineStripping.RegisterDependency(field.DeclaringType);
            }
            else if (required is PropertyDefinition prop)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                // Guards against marking the same property and its accessors more than once.
                if (_markedProperties.Contains(prop))
                    return;

                _markedProperties.Add(prop);

                MarkProperty(prop);
                MarkMethodIfNotNull(prop.GetMethod);
                MarkMethodIfNotNull(prop.SetMethod);

                if(ModuleDependencyRules.ShouldRegisterAsDependency(Context, prop))
                    Context.Annotations.EngineStripping.RegisterDependency(prop.DeclaringType);
            }
            else if (required is EventDefinition)
            {
                // Events have no native to managed representation, so throw if one is marked as required by native.

                throw new System.NotSupportedException($"RequiredByNativeCodeAttribute is not supported on events");
            }
            else if (required is MethodDefinition method)
            {
                MarkMethod(method);

                if(ModuleDependencyRules.ShouldRegisterAsDependency(Context, method))
                    Context.Annotations.EngineStripping.RegisterDependency(method.DeclaringType);

                // Overloads are marked, but they are not registered as dependencies and not
                // recorded in _noFurtherProcessingNeeded.
                if (Context.KeepOverloadsOfRequiredByNative)
                {
                    MethodDefinition[] overloads = method.Overloads().ToArray();
                    if (overloads.Length > 0)
                    {
                        using (Tracer.PushScoped($"RequiredByNative Overload : {required}"))
                        {
                            foreach (MethodDefinition element in overloads)             // keep all overloads of method marked as required by native code
                                MarkMethod(element);
                        }
                    }
                }
            }
            else if (required is TypeDefinition type)
            {
                MarkType(type);
            }
            else if (required is ModuleDefinition)
            {
                throw new System.NotSupportedException($"RequiredByNativeCodeAttribute is not supported on modules");
            }
            else if (required is AssemblyDefinition)
            {
                throw new System.NotSupportedException($"RequiredByNativeCodeAttribute is not supported on assemblies");
            }
            else
            {
                // Any provider kind not handled above is an error, so a new kind needs its own
                // branch.
                throw new System.InvalidOperationException($"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {required}");
            }
        }
    }
}
