/*
 * Tests the troubleshooting output: after a link, link.xml files under LinkXmlsForTroubleshooting
 * describe what the sweep removed and what the input held, both per assembly and combined.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class TroubleshootingTests : LinkerTest
    {
        [Fact]
        public void LinkXmlsPreserveWhatTheSweepRemoved()
        {
            // Take is never called, so its generic parameter type shows up in a removed signature.
            Compile("Lib", "namespace Lib { public class Used { public int dropped; public void Hello() {} public void Take(System.Collections.Generic.List<int> list) {} } public class Gone { public void M() {} } }");
            var app = Compile("App", "public class App { public static void Run() { new Lib.Used().Hello(); } }", "Lib.dll");

            Assert.Equal(0, Link("--include-assembly=" + app, "--generate-link-xml-for-troubleshooting").code);

            var directory = Path.Combine(Out, "LinkXmlsForTroubleshooting");
            var perAssembly = Path.Combine(directory, "PerAssembly");
            var lib = File.ReadAllText(Path.Combine(perAssembly, "Lib.RemovedMembers.xml"));
            // Members are grouped by type in name order and written as Cecil full names; Gone's
            // implicit constructor is listed too, and the generic brackets are escaped as XML
            // entities.
            Assert.Equal(@"<linker>
  <assembly fullname=""Lib"">
    <type fullname=""Lib.Gone"">
      <method signature=""System.Void Lib.Gone::.ctor()"" />
      <method signature=""System.Void Lib.Gone::M()"" />
    </type>
    <type fullname=""Lib.Used"">
      <field signature=""System.Int32 Lib.Used::dropped"" />
      <method signature=""System.Void Lib.Used::Take(System.Collections.Generic.List`1&lt;System.Int32&gt;)"" />
    </type>
  </assembly>
</linker>
", lib.Replace("\r", ""));
            // A type removed whole is also listed in the removed types file with preserve all.
            Assert.Contains("<type fullname=\"Lib.Gone\" preserve=\"all\"/>", File.ReadAllText(Path.Combine(perAssembly, "Lib.RemovedTypes.xml")));
            // Only Lib and mscorlib get removed-member files; App, a root written unchanged, gets
            // none.
            Assert.Equal(new[] { "Lib.RemovedMembers.xml", "mscorlib.RemovedMembers.xml" },
                Directory.GetFiles(perAssembly, "*.RemovedMembers.xml").Select(Path.GetFileName).OrderBy(f => f));
            // The combined file holds each assembly's element, here Lib's opening line.
            Assert.Contains(lib.Split('\n')[1], File.ReadAllText(Path.Combine(directory, "RemovedMembers.xml")));

            // The input files list types from before the sweep, the removed Gone and the class
            // libraries' System.Object included.
            var inputs = File.ReadAllText(Path.Combine(directory, "InputTypes.xml"));
            foreach (var type in new[] { "App", "Lib.Used", "Lib.Gone", "System.Object" })
                Assert.Contains($"<type fullname=\"{type}\" preserve=\"all\"/>", inputs);
            Assert.Contains("<method signature=\"System.Void Lib.Gone::M()\" />", File.ReadAllText(Path.Combine(perAssembly, "Lib.InputMembers.xml")));
        }
    }
}
