/*
 * Tests the linker through Main: what the sweep removes from an ordinary library, what the
 * extension rules keep under the il2cpp runtime and the dots and legacy profiles, and that bad
 * command lines fail with a single error line before anything is written.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class LinkTests : LinkerTest
    {
        [Fact]
        public void LinkRemovesWhatTheAppDoesNotUse()
        {
            // Used is created with new and Hello is called, so the constructor and Hello must
            // survive; Unused, unusedField and the whole NotUsed type are never referenced.
            Compile("Lib", "namespace Lib { public class Used { public int unusedField; public void Hello() {} public void Unused() {} } public class NotUsed {} }");
            var app = Compile("App", "public class App { public static void Run() { new Lib.Used().Hello(); } }", "Lib.dll");

            var (code, output) = Link("--include-assembly=" + app);

            Assert.Equal(0, code);
            // The included assembly is a root and is copied byte for byte rather than rewritten.
            Assert.Contains("App.dll: root, written unchanged", output);
            Assert.Equal(File.ReadAllBytes(app), File.ReadAllBytes(Path.Combine(Out, "App.dll")));
            var used = Linked("Lib", "Lib.Used");
            Assert.True(Has(used, "Hello") && Has(used, ".ctor"));
            Assert.False(Has(used, "Unused") || Has(used, "unusedField"));
            // A type swept away entirely makes Linked return null.
            Assert.Null(Linked("Lib", "Lib.NotUsed"));
        }

        [Fact]
        public void ExtensionsKeepWhatTheirRulesName()
        {
            // Base lives in its own assembly so that the second half of the test can delete it and
            // link again.
            Compile("Base", "public class Base {}");
            Compile("Lib", @"
using System;
using System.Runtime.InteropServices;
[ComImport, Guid(""00000000-0000-0000-0000-000000000001""), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComThing { void Call(); }
public class ComUser : IComThing { public void Call() {} }
namespace UnityEngine { public class Native { public IntPtr m_Ptr; public int m_Other; } }
public class MonoPInvokeCallbackAttribute : Attribute {}
public class OtherAttribute : Attribute {}
public class Il2CppSetOptionAttribute : Attribute {}
public class Callbacks { [MonoPInvokeCallback, Other, Il2CppSetOption] public static void OnCall() {} [ContextStatic] public static int s_Value; }
namespace Unity.Entities { public class ComponentSystem {} }
public class MySystem : Unity.Entities.ComponentSystem {}
public class Derived : Base {}", "Base.dll");
            // Each typeof or call here reaches one extension rule; CryptoConfig.CreateFromName
            // looks its algorithm up by a string, so the IL names none of the types it may create.
            var app = Compile("App", @"public class App { public static void Run() {
    System.Console.WriteLine(typeof(ComUser)); System.Console.WriteLine(typeof(UnityEngine.Native)); System.Console.WriteLine(typeof(MySystem)); System.Console.WriteLine(typeof(Derived));
    System.Console.WriteLine(typeof(System.Collections.BitArray)); System.Console.WriteLine(typeof(System.Net.WebRequest));
    Callbacks.OnCall(); Callbacks.s_Value = 1;
    System.Security.Cryptography.CryptoConfig.CreateFromName(""SHA1""); } }", "Lib.dll", "Base.dll", "System.dll");

            // With --used-attrs-only, attributes whose types nothing else uses are dropped unless
            // a rule keeps them.
            Assert.Equal(0, Link("--include-assembly=" + app, "--used-attrs-only", "--dotnetruntime=il2cpp").code);
            // Call is never invoked, yet the COM interface keeps it and so does its implementer.
            Assert.True(Has(Linked("Lib", "IComThing"), "Call") && Has(Linked("Lib", "ComUser"), "Call"));
            // On UnityEngine.Native only m_Ptr is kept, though the app reads neither field.
            Assert.True(Has(Linked("Lib", "UnityEngine.Native"), "m_Ptr"));
            Assert.False(Has(Linked("Lib", "UnityEngine.Native"), "m_Other"));
            var callbacks = Linked("Lib", "Callbacks");
            // MonoPInvokeCallback and Il2CppSetOption stay on OnCall, while Other, used nowhere
            // else, is stripped.
            Assert.Equal(new[] { "Il2CppSetOptionAttribute", "MonoPInvokeCallbackAttribute" },
                callbacks.Methods.Single(m => m.Name == "OnCall").CustomAttributes.Select(a => a.AttributeType.Name).OrderBy(n => n));
            // ContextStatic is removed from the field.
            Assert.Empty(callbacks.Fields.Single().CustomAttributes);
            // Crypto types that CryptoConfig can create by name keep their constructors,
            // RIPEMD160Managed among them, though the app asks only for SHA1.
            Assert.True(Has(Linked("mscorlib", "System.Security.Cryptography.RIPEMD160Managed"), ".ctor"));
            // The WebRequest creators named in WebRequestDependencies are kept, though the app
            // only takes typeof(WebRequest).
            Assert.True(Has(Linked("System", "System.Net.FtpWebRequestCreator"), "Create"));
            // With no profile given, the component system's constructor is not kept, nor is
            // BitArray.Clone.
            Assert.False(Has(Linked("Lib", "MySystem"), ".ctor"));
            Assert.False(Has(Linked("mscorlib", "System.Collections.BitArray"), "Clone"));

            // A base type in an assembly that cannot be found is no component system.
            File.Delete(Path.Combine(Dir, "Base.dll"));
            // With the dots profile the component system's constructor is kept, and the link still
            // succeeds with Derived's base unresolvable.
            Assert.Equal(0, Link("--include-assembly=" + app, "--dotnetprofile=dots").code);
            Assert.True(Has(Linked("Lib", "MySystem"), ".ctor"));
            // The legacy profile keeps BitArray.Clone, which the first link swept.
            Assert.Equal(0, Link("--include-assembly=" + app, "--dotnetprofile=legacy").code);
            Assert.True(Has(Linked("mscorlib", "System.Collections.BitArray"), "Clone"));
        }

        [Fact]
        public void WrongCommandLinesStopWithOneLineAndNothingWritten()
        {
            var app = Compile("App", "public class App {}");
            // Each command line is wrong in one way: no --out, no included assembly, an unknown
            // option, an assembly file that does not exist, or an unknown profile.
            foreach (var args in new[]
            {
                new[] { "--include-assembly=" + app },
                new[] { "--out=" + Out },
                new[] { "--out=" + Out, "--include-assembly=" + app, "--no-such-option" },
                new[] { "--out=" + Out, "--include-assembly=" + app + ".missing" },
                new[] { "--out=" + Out, "--include-assembly=" + app, "--dotnetprofile=net" }
            })
            {
                var error = new StringWriter();
                System.Console.SetError(error);
                // Main is called directly because Link would add --out and the include directory.
                Assert.Equal(1, Program.Main(args));
                Assert.Single(error.ToString().Trim().Split('\n'));
                // Out is relative to the test's folder, so this checks that no output folder was
                // created there.
                Assert.False(Directory.Exists(Out));
            }
        }
    }
}
