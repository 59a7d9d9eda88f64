/*
 * Tests --verify: the linked output is checked with the pedump in stubs, which fails when a
 * reference cannot be resolved.
 */
using System;
using System.IO;
using Xunit;

namespace AlreTro.Tests
{
    public class VerifyTests : LinkerTest
    {
        [Fact]
        public void VerifyPassesLinkedAssembliesAndNamesWhatIsMissing()
        {
            // The pedump stand-in's launcher, stubs/pedump/pedump, found on PATH.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "pedump"));
            // Putting the stub's folder first on PATH makes it the pedump that is found.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Compile("Lib", "namespace Lib { public class Api { public void Old() {} public void New() {} } }");
            var app = Compile("App", "public class App { public static void Run() { new Lib.Api().Old(); new Lib.Api().New(); } }", "Lib.dll");

            var (code, output) = Link("--include-assembly=" + app, "--verify");
            Assert.True(code == 0, output);

            Directory.Delete(Out, true);
            // Lib is rebuilt without New while App still calls it, after the earlier output is
            // deleted so the second link starts from an empty folder.
            Compile("Lib", "namespace Lib { public class Api { public void Old() {} } }");
            (code, output) = Link("--include-assembly=" + app, "--verify");
            Assert.Equal(1, code);
            // Only the missing method is named; Old still resolves.
            Assert.Contains("cannot resolve method System.Void Lib.Api::New()", output);
            Assert.DoesNotContain("Lib.Api::Old", output);
        }
    }
}
