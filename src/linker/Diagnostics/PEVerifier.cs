/*
 * Locates an IL verification tool and runs it against a single assembly. Path resolves the tool
 * once per process and caches the answer, null included, in two static fields, so later calls
 * return the first result whatever profile they pass; Available and Run both go through it. On
 * Windows the tool is PEVerify.exe found through SDK registry keys; elsewhere it is a pedump
 * binary from a Mono install, or whatever Which.Run returns for that name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using static Unity.IL2CPP.Shell;

namespace AlreTro.Diagnostic
{
    public class PeVerifier
    {
        static NPath _cachedPath;
        /// <summary>
        /// Kept apart from _cachedPath because null is a valid cached answer meaning no tool was
        /// found, and must not trigger a new search.
        /// </summary>
        static bool _cached;
        internal static bool Available(RuntimeProfile profile)
        {
            return Path(profile) != null;
        }

        internal static NPath Path(RuntimeProfile profile)
        {
            if (_cached)
                return _cachedPath;

            _cachedPath = GetPeExecutablePath(profile);
            _cached = true;
            return _cachedPath;
        }

        private static NPath GetPeExecutablePath(RuntimeProfile profile)
        {
            if (PlatformUtils.IsWindows())
                return FindPeExecutableFromRegistry();

            NPath pedump = null;
            if (profile.IsProfileForNewMono)
                pedump = MonoInstall.BleedingEdge.BinDirectory.Combine("pedump");
            else
                pedump = MonoInstall.TwoSix.BinDirectory.Combine("pedump");

            // The profile-specific Mono install has no pedump, so fall back to looking the name up
            // on the system.
            if (!pedump.FileExists(""))
            {
                return Which.Run("pedump");
            }
            return pedump;
        }

        public static ExecuteResult Run(NPath assemblyPath, RuntimeProfile profile)
        {
            // PEVerify takes /nologo plus the file, while pedump needs --verify metadata,code to
            // check both metadata and IL rather than just dump the image.
            var arg = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? $"/nologo {assemblyPath.InQuotes()}"
                : $"--verify metadata,code {assemblyPath.InQuotes()}";

            var pedumpPath = Path(profile);
            var executeArgs = new ExecuteArgs
            {
                Executable = pedumpPath,
                Arguments = arg,
                WorkingDirectory = assemblyPath.Parent.ToString()
            };
            // MONO_PATH is Mono's assembly search path, so pointing it at the assembly's folder
            // alongside the working directory lets the tool load references that sit next to it.
            executeArgs.EnvVars = new Dictionary<string, string>();
            executeArgs.EnvVars.Add("MONO_PATH", assemblyPath.Parent.ToString());
            return Execute(executeArgs, null);
        }

        private static NPath FindPeExecutableFromRegistry()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new InvalidOperationException("This method should only be called on windows");

            NPath pevPath;
            // The NETFXSDK key is tried before the Windows SDK key, so a hit there wins even if
            // both hold the tool.
            if (TryFindPeExecutableFromRegistrySubfolder("NETFXSDK", out pevPath))
                return pevPath;

            if (TryFindPeExecutableFromRegistrySubfolder("Windows", out pevPath))
                return pevPath;

            return null;
        }

        private static bool TryFindPeExecutableFromRegistrySubfolder(string subfolder, out NPath peVerifyPath)
        {
            var regPath = $@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\{subfolder}";
            var sdk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath);
            if (sdk == null)
            {
                peVerifyPath = null;
                return false;
            }
            // Version names are parsed after stripping a leading v and trailing A, so "v10.0A"
            // sorts as 10.0; reversing then visits the newest SDK first.
            var sortedVersions = sdk.GetSubKeyNames().OrderBy(name => new Version(name.TrimStart('v').TrimEnd('A')));
            foreach (var version in sortedVersions.Reverse())
            {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"{regPath}\{version}");
                var installFolder = (string)key.GetValue("InstallationFolder");
                if (String.IsNullOrEmpty(installFolder))
                {
                    continue;
                }
                var path = installFolder.ToNPath().Combine("bin");
                if (!path.Exists(""))
                {
                    continue;
                }

                // Subfolders of bin are tried in ascending name order and the first one holding
                // PEVerify.exe is returned.
                foreach (var dir in path.Directories(false).OrderBy(dir => dir.FileName))
                {
                    peVerifyPath = dir.Combine("PEVerify.exe");
                    if (peVerifyPath.FileExists(""))
                    {
                        return true;
                    }
                }
            }
            peVerifyPath = null;
            return false;
        }
    }
}
