// Stand-in for IL2CPP's shared library (namespaces Unity.IL2CPP, Unity.IL2CPP.Common, Unity.IL2CPP.Common.Profiles):
// only the members this project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;

namespace Unity.IL2CPP
{
    /// <summary>
    /// Gives this project thin helpers over System.Diagnostics, System.IO, environment variables
    /// and Cecil: running a program with both output streams captured, a platform test, a Mono
    /// prefix taken from an environment variable or derived from the running runtime, a search of
    /// PATH, a name test for the class libraries and a runtime profile that holds its name.
    /// </summary>
    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable;
            public string Arguments;
            public string WorkingDirectory;
            public Dictionary<string, string> EnvVars;
        }

        public class ExecuteResult
        {
            public int ExitCode;
            public string StdOut;
            public string StdErr;
        }

        // Runs the program and waits for it (killing it after the timeout, when one is given).
        public static ExecuteResult Execute(ExecuteArgs executeArgs, TimeSpan? timeout)
        {
            var info = new ProcessStartInfo(executeArgs.Executable, executeArgs.Arguments)
            {
                WorkingDirectory = executeArgs.WorkingDirectory ?? "",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var variable in executeArgs.EnvVars ?? new Dictionary<string, string>())
                info.EnvironmentVariables[variable.Key] = variable.Value;

            using (var process = Process.Start(info))
            {
                var stdOut = process.StandardOutput.ReadToEndAsync();
                var stdErr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeout.HasValue ? (int)timeout.Value.TotalMilliseconds : -1))
                    process.Kill();
                process.WaitForExit();
                return new ExecuteResult { ExitCode = process.ExitCode, StdOut = stdOut.Result, StdErr = stdErr.Result };
            }
        }
    }

    public static class CompilerServicesSupport
    {
        public static bool IsSetOptionAttribute(CustomAttribute ca) => ca.AttributeType.Name == "Il2CppSetOptionAttribute";
    }
}

namespace Unity.IL2CPP.Common
{
    public static class PlatformUtils
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    // A Mono installation: its prefix comes from the named environment variable, else it is the running Mono's.
    public class MonoInstall
    {
        public static readonly MonoInstall BleedingEdge = new MonoInstall("ALRETRO_MONO_BLEEDING_EDGE");
        public static readonly MonoInstall TwoSix = new MonoInstall("ALRETRO_MONO_TWO_SIX");

        MonoInstall(string setting)
        {
            // The running Mono's mscorlib lies in <prefix>/lib/mono/<profile>.
            var prefix = Environment.GetEnvironmentVariable(setting) ?? Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "..", "..", "..");
            BinDirectory = Path.GetFullPath(prefix).ToNPath().Combine("bin");
        }

        public NPath BinDirectory { get; }
    }

    public static class Which
    {
        public static NPath Run(string program) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(d => d != "")
                .Select(d => Path.Combine(d, program)).FirstOrDefault(File.Exists).ToNPath();
    }

    public static class AssemblyUtils
    {
        public static bool IsCore(AssemblyDefinition assembly) => IsCore(assembly.Name.Name);

        // The class libraries.
        public static bool IsCore(string name) =>
            name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.") || name.StartsWith("Mono.");

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly) => assembly.Modules.SelectMany(m => m.GetTypes());
    }
}

namespace Unity.IL2CPP.Common.Profiles
{
    public class RuntimeProfile
    {
        public RuntimeProfile(string name)
        {
            Name = name;
        }

        public string Name { get; }

        // Only the legacy profile runs on the old (2.6) Mono.
        public bool IsProfileForNewMono => Name != "legacy";
    }
}
