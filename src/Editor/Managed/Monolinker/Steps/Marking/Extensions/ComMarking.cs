using Mono.Cecil;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Keeps members of managed classes that implement imported COM or WinRT interfaces. The base
    /// step covers only classes that are such types themselves.
    /// </summary>
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
        }

        private void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            // Only Managed TypeDefinitions have managed methods.
            if (type.IsImport || type.IsWindowsRuntime)
                return;
            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                var hasInteropInterface = false;
                foreach (var iface in type.Interfaces)
                {
                    // Interfaces that cannot be resolved are skipped. Setting the flag does not
                    // end the loop, so every interop interface gets all its methods marked.
                    var interfaceType = ResolveTypeDefinition(iface.InterfaceType);
                    if (interfaceType != null)
                    {
                        if (interfaceType.IsImport || interfaceType.IsWindowsRuntime)
                        {
                            // We have an implementatin of an interop type
                            hasInteropInterface = true;
                            MarkMethods(interfaceType);
                        }
                    }
                }

                if (hasInteropInterface)
                {
                    // If we find any implemented interface is marked as C++/CLI interop or WinRT, then we need to mark
                    // property setter, and event adder/remover.
                    // This resembles to MarkSpecialMethods() method in MarkStep.cs which handles types marked as
                    // c++/CLI interop or WinRT. At unity, we have a case where any interface is c++/CLI or WinRT
                    // interop, but the class itself doesn't. This resembles VisibleWinAPISample in
                    // com.unity.linker-tests.
                    MarkRequirementsForInstantiatedTypes(type);
                }
            }
        }
    }
}
