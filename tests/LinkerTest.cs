using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    // Each test builds its input assemblies from C# in a folder of its own and links them with the start's Main.
    public abstract class LinkerTest : IDisposable
    {
        /// <summary>
        /// This is the folder of the running mscorlib, used as the include directory.
        /// </summary>
        protected static readonly string MonoLibraries = Path.GetDirectoryName(typeof(object).Assembly.Location);
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "alretro-" + Guid.NewGuid().ToString("N"));
        protected readonly string Out = "out";

        // The output folder is given relative to the test's folder, as a user would.
        protected LinkerTest()
        {
            Directory.CreateDirectory(Dir);
            // The current directory is shared by the whole process, which is why parallel tests
            // are disabled for the assembly.
            Environment.CurrentDirectory = Dir;
        }

        public void Dispose() => Directory.Delete(Dir, true);

        protected string Compile(string name, string source, params string[] references)
        {
            var path = Path.Combine(Dir, name + ".dll");
            // A reference built in the test folder is taken from there. Any other is passed as
            // given for the compiler to resolve, e.g. System.dll.
            var parameters = new CompilerParameters(references.Select(r => File.Exists(Path.Combine(Dir, r)) ? Path.Combine(Dir, r) : r).ToArray(), path);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // Compile errors fail the test and show their text.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return path;
        }

        // Links with the machine's Mono class libraries in the include directories; returns the exit code and all output.
        protected (int code, string output) Link(params string[] args)
        {
            var output = new StringWriter();
            // Both streams go to one buffer, so messages keep their order. The finally block
            // restores the console even if Main throws.
            var (stdout, stderr) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                var code = Program.Main(args.Concat(new[] { "--out=" + Out, "--include-directory=" + MonoLibraries }).ToArray());
                return (code, output.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        protected TypeDefinition Linked(string assembly, string type)
        {
            var path = Path.Combine(Out, assembly + ".dll");
            // The module is read from a copy in memory, so no file handle stays open on the
            // output.
            return File.Exists(path) ? ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path))).GetType(type) : null;
        }

        /// <summary>
        /// A null type gives false, so a removed type reads as having no members.
        /// </summary>
        protected static bool Has(TypeDefinition type, string member) =>
            type != null && type.Methods.Cast<IMemberDefinition>().Concat(type.Fields).Any(m => m.Name == member);
    }
}
