/*
 * Marks class-library types that are reached only through reflection or a static constructor, so
 * that they are kept. When the mark step processes CryptoConfig.CreateFromName, a fixed list of
 * crypto types is marked by name together with their default constructors; each name is looked up
 * first in mscorlib and then in System.Core. When it processes System.Net.WebRequest from the
 * System assembly, the IL of its static constructor selects one of two dependency lists. Each
 * listed type that resolves is then marked with all of its methods.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Steps.ControlFlow;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// This step processes assemblies based on (hardcoded) knowledge of class libraries.
    ///
    /// It handles several cases:
    /// 1) Marking dynamically loaded crypto providers in System.Security.Cryptography. This ensures that such providers are included
    ///    in a bundled il2cpp application.
    /// 2) Marking the types System.Net.WebRequest depends on, based on the profile its static constructor was built for.
    /// </summary>
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Used both to recognise CryptoConfig and as the namespace for every crypto lookup;
        /// MarkCryptoType(Type) rejects any type outside it.
        /// </summary>
        private const string s_CryptoNamespace = "System.Security.Cryptography";

        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
        }

        private void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            // The match uses only the namespace, type name and method name, so every overload
            // named CreateFromName triggers the same marking.
            if (method.DeclaringType.Namespace != s_CryptoNamespace ||
                method.DeclaringType.Name != "CryptoConfig" ||
                method.Name != "CreateFromName")
                return;

            // Marks made inside this scope are traced with CreateFromName as their cause.
            using (Tracer.PushScoped(method))
            {
                // CreateFromName is hard-wired to only accept certain names.
                // When it gets an unrecognized name it loads the type with that name

                MarkCryptoType(typeof(DSACryptoServiceProvider));

                // https://referencesource.microsoft.com/mscorlib/system/security/cryptography/cryptoconfig.cs.html#b4b36ec2c5656f6b
                MarkCryptoType(typeof(DSASignatureDeformatter));
                MarkCryptoType(typeof(DSASignatureFormatter));
                // These two names are passed as strings, so they skip the Type overload's
                // namespace check and are looked up by name alone.
                MarkCryptoType("DSASignatureDescription");
                MarkCryptoType(typeof(DESCryptoServiceProvider));
                MarkCryptoType(typeof(HMACMD5));
                MarkCryptoType(typeof(HMACRIPEMD160));
                MarkCryptoType(typeof(HMACSHA1));
                MarkCryptoType(typeof(HMACSHA256));
                MarkCryptoType(typeof(HMACSHA384));
                MarkCryptoType(typeof(HMACSHA512));
                MarkCryptoType(typeof(MACTripleDES));
                MarkCryptoType(typeof(MD5CryptoServiceProvider));
                MarkCryptoType(typeof(RC2CryptoServiceProvider));
                MarkCryptoType(typeof(RijndaelManaged));
                MarkCryptoType(typeof(RIPEMD160Managed));
                MarkCryptoType(typeof(RNGCryptoServiceProvider));
                MarkCryptoType(typeof(RSACryptoServiceProvider));
                MarkCryptoType(typeof(RSAPKCS1SignatureDeformatter));
                MarkCryptoType(typeof(RSAPKCS1SignatureFormatter));
                MarkCryptoType("RSAPKCS1SHA1SignatureDescription");
                MarkCryptoType(typeof(SHA1CryptoServiceProvider));
                MarkCryptoType(typeof(SHA1Managed));
                MarkCryptoType(typeof(SHA256Managed));
                MarkCryptoType(typeof(SHA1Managed));
                MarkCryptoType(typeof(SHA256Managed));
                MarkCryptoType(typeof(SHA384Managed));
                MarkCryptoType(typeof(SHA512Managed));
                MarkCryptoType(typeof(TripleDESCryptoServiceProvider));
                MarkCryptoType(typeof(AesManaged));
                MarkCryptoType(typeof(AesCryptoServiceProvider));
            }
        }

        private void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            if (type.FullName != "System.Net.WebRequest")
                return;

            // Both the full name and the declaring assembly must match, so a WebRequest type with
            // this name in any other assembly is ignored.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // find static constructor
            var staticConstructor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            // Without a static constructor there is no IL to inspect, and nothing is marked.
            if (staticConstructor == null)
                return;

            var instructions = staticConstructor.Body.Instructions;
            // If any instruction references ConfigurationManager.GetSection, the .NET 2.0 profile
            // list is used; a constructor without such a reference gets the Unity profile list.
            var dependencies = instructions.Any(IsGetSectionInvocation)
                ? WebRequestDependencies.Net20Profile
                : WebRequestDependencies.UnityProfile;

            // Names that Context.GetType cannot resolve are skipped silently, so a dependency
            // missing from the loaded assemblies is not an error.
            foreach (var typeDefinition in dependencies.Select(t => Context.GetType(t)).Where(typeDefinition => typeDefinition != null))
            {
                MarkType(typeDefinition);
                // The whole type is kept with all its methods, not only what the static
                // constructor touches.
                MarkMethods(typeDefinition);
            }
        }

        private void MarkCryptoType(string typeName)
        {
            // mscorlib is searched first, and System.Core only when mscorlib is absent or lacks
            // the type; a name found in neither is dropped without error.
            var type = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (type == null)
                type = FindCryptoTypeInAssembly(typeName, "System.Core");

            if (type != null)
            {
                MarkType(type);
                // The default constructor is marked with the type, so the type stays constructible
                // when it is reached only through its name.
                MarkDefaultConstructor(type);
            }
        }

        private TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            // SingleOrDefault gives null when no loaded assembly has this name and throws if more
            // than one does.
            var assembly = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (assembly == null)
                return null;
            // Only a top-level type of the main module in the crypto namespace is found; anything
            // else yields null.
            return assembly.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        private void MarkCryptoType(Type type)
        {
            // The Type comes from the linker's own runtime and only its Name is passed on. The
            // check makes sure the name is searched under the right namespace; for example, a type
            // from System.Security.Cryptography.X509Certificates would throw here.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception($"Unexpected security type: {type}");
            MarkCryptoType(type.Name);
        }

        private static bool IsGetSectionInvocation(Instruction i)
        {
            // Any instruction whose operand is a method reference counts, whether call, callvirt
            // or ldftn; every other operand returns false.
            var method = i.Operand as MethodReference;
            if (method == null)
                return false;
            if (method.Name != "GetSection")
                return false;
            if (method.DeclaringType.FullName != "System.Configuration.ConfigurationManager")
                return false;
            return true;
        }
    }
}
