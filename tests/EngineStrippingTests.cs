/*
 * Tests engine module stripping end to end: Engine compiles a small engine split into modules, a
 * facade and a game, writes the module list and returns the linker arguments; each test then
 * writes the editor data, links, and checks the LinkerToEditorData.json report and the linked
 * module assemblies. In these tests a module that nothing brings in, or that is force excluded,
 * has no entry in the report.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlreTro.Tests
{
    // A UnityEngine facade over three modules; Audio and Physics each have a member native code calls.
    public class EngineStrippingTests : LinkerTest
    {
        /// <summary>
        /// The editor data file is named in the returned arguments but not written here, so a test
        /// must call EditorData before Link.
        /// </summary>
        string[] Engine(string gameSource)
        {
            Compile("UnityEngine.CoreModule", @"namespace UnityEngine { public class Object {} public class Component : Object {} public class MonoBehaviour : Component {} }
namespace UnityEngine.Scripting { public class RequiredByNativeCodeAttribute : System.Attribute {} }");
            // Each module type has a method kept for native code only through RequiredByNativeCode
            // and a plain Use that managed code can call, so the tests can tell module marking
            // apart from ordinary marking.
            foreach (var module in new[] { "Audio", "Physics" })
                Compile($"UnityEngine.{module}Module", $"namespace UnityEngine {{ public class {module}Thing : Component {{ [UnityEngine.Scripting.RequiredByNativeCode] void OnNative{module}() {{}} public void Use() {{}} }} }}", "UnityEngine.CoreModule.dll");
            // The facade forwards both module types to their module assemblies, so it references
            // all three modules.
            var facade = Compile("UnityEngine", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(UnityEngine.AudioThing))] [assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(UnityEngine.PhysicsThing))]",
                "UnityEngine.AudioModule.dll", "UnityEngine.PhysicsModule.dll", "UnityEngine.CoreModule.dll");
            // The game references Core and Audio directly, not the facade, and never Physics.
            var game = Compile("Game", gameSource, "UnityEngine.CoreModule.dll", "UnityEngine.AudioModule.dll");
            // Audio depends on Core, while Physics depends on nothing.
            File.WriteAllText(Path.Combine(Dir, "modules.json"), @"{""modules"":[{""name"":""Core"",""strippable"":true},{""name"":""Audio"",""strippable"":true,""dependencies"":[""Core""]},{""name"":""Physics"",""strippable"":true}]}");
            return new[] { "--include-assembly=" + facade, "--include-assembly=" + game, "--enable-engine-module-stripping", "--engine-modules-asset-file=" + Path.Combine(Dir, "modules.json"), "--editor-data-file=" + Path.Combine(Dir, "editor.json") };
        }

        void EditorData(string json) => File.WriteAllText(Path.Combine(Dir, "editor.json"), json);

        JObject Report() => JObject.Parse(File.ReadAllText(Path.Combine(Out, "LinkerToEditorData.json")));

        /// <summary>
        /// Gives null when the report has no entry for the module, which is how these tests check
        /// that a module was left out.
        /// </summary>
        JToken Module(string name) => Report()["modules"].SingleOrDefault(m => (string)m["name"] == name);

        [Fact]
        public void SceneComponentBringsItsModuleAndItsDependencies()
        {
            var args = Engine("public class Player : UnityEngine.MonoBehaviour {}");
            // The scene names AudioThing from the Audio module, while the Player script by itself
            // uses only Core.
            EditorData(@"{""typesInScenes"":[{""managedAssemblyName"":""UnityEngine.AudioModule.dll"",""fullManagedTypeName"":""UnityEngine.AudioThing"",""nativeClass"":""AudioThing"",""moduleName"":""Audio"",""scenes"":[""Main.unity""]}],
""allNativeTypes"":[{""module"":""Audio"",""name"":""AudioThing""}]}");

            Assert.Equal(0, Link(args).code);

            // Audio's single dependency is the scene type, recorded with its kind, name and scene.
            var audio = Module("Audio")["dependencies"].Single();
            Assert.Equal(("ManagedType", "UnityEngine.AudioThing", "Main.unity"), ((string)audio["kind"], (string)audio["name"], (string)audio["scenes"].Single()));
            // Core is in the report because Audio depends on it, and Audio appears among Core's
            // dependencies with the kind Module.
            Assert.Contains(Module("Core")["dependencies"], d => (string)d["kind"] == "Module" && (string)d["name"] == "Audio");
            Assert.Null(Module("Physics"));
            // The native-only method survives in the used module and is swept from the unused one.
            Assert.True(Has(Linked("UnityEngine.AudioModule", "UnityEngine.AudioThing"), "OnNativeAudio"));
            Assert.False(Has(Linked("UnityEngine.PhysicsModule", "UnityEngine.PhysicsThing"), "OnNativePhysics"));
        }

        [Fact]
        public void ForcedModulesAndMissingSceneAssemblies()
        {
            // Here the game calls AudioThing.Use itself and no scene data is given.
            var args = Engine("public class Player : UnityEngine.MonoBehaviour { void Start() { new UnityEngine.AudioThing().Use(); } }");
            EditorData(@"{""forceIncludeModules"":[""Physics""],""forceExcludeModules"":[""Audio""]}");

            Assert.Equal(0, Link(args).code);
            // A force-included module has a single dependency, named after the rule that brought
            // it in.
            Assert.Equal("Force included module", (string)Module("Physics")["dependencies"].Single()["name"]);
            Assert.True(Has(Linked("UnityEngine.PhysicsModule", "UnityEngine.PhysicsThing"), "OnNativePhysics"));
            // Force exclusion wins over the game's call: Audio has no entry in the report.
            Assert.Null(Module("Audio"));
            Assert.True(Has(Linked("UnityEngine.AudioModule", "UnityEngine.AudioThing"), "Use"));
            // Use stays because managed code calls it, but the native-only method is swept with
            // the excluded module.
            Assert.False(Has(Linked("UnityEngine.AudioModule", "UnityEngine.AudioThing"), "OnNativeAudio"));

            // A scene type whose assembly cannot be found fails the link with exit code 1 and a
            // message naming both the assembly and the type.
            EditorData(@"{""typesInScenes"":[{""managedAssemblyName"":""Missing.dll"",""fullManagedTypeName"":""Gone""}]}");
            var (code, output) = Link(args);
            Assert.Equal(1, code);
            Assert.Contains("Failed to resolve assembly of type in scene information for : [Missing.dll] Gone", output);
        }
    }
}
