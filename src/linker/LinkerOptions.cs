/*
 * Parses the linker's command line into static settings that the rest of the program reads. Parse
 * first resets every setting to its default, so a second call starts fresh. It then splits each
 * argument at its first '=' into a name and a value and dispatches on the name. Values are checked
 * as they are read: a required value must be non-empty, and a choice must match a listed word
 * exactly. After the loop, an output directory and at least one root assembly are required.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlreTro
{
    /// <summary>
    /// --engine-stripping-flag accepts only these member names, spelled exactly as declared,
    /// because Enum.GetNames supplies the allowed words.
    /// </summary>
    public enum EngineStrippingFlags
    {
        EnableAnalytics,
        EnablePerformanceReporting
    }

    /// <summary>
    /// The command line: --name=value options and --name switches.
    /// </summary>
    public static class LinkerOptions
    {
        public static string OutputDirectory;
        public static List<string> IncludeAssemblies;
        public static List<string> IncludeDirectories;
        public static string Profile;
        public static string Runtime;
        public static bool KeepUsedAttributeTypesOnly;
        public static string EngineModulesAssetFile;
        public static string EditorDataFile;
        public static bool EnableEngineModuleStripping;
        public static bool DisableEngineModuleSupport;
        /// <summary>
        /// Each --engine-stripping-flag option adds an entry, so the list can hold duplicates.
        /// </summary>
        public static List<EngineStrippingFlags> EngineStrippingFlag;
        public static bool DisableRequiredByNativeForFieldsAndProperties;
        public static bool KeepOverloadsOfRequiredByNative;
        public static bool GenerateLinkXmlForTroubleshooting;
        public static bool Verify;

        // Throws ArgumentException, with a one-line message, on a wrong command line.
        public static void Parse(string[] args)
        {
            OutputDirectory = EngineModulesAssetFile = EditorDataFile = null;
            IncludeAssemblies = new List<string>();
            IncludeDirectories = new List<string>();
            EngineStrippingFlag = new List<EngineStrippingFlags>();
            Profile = "unityaot";
            Runtime = "mono";
            KeepUsedAttributeTypesOnly = EnableEngineModuleStripping = DisableEngineModuleSupport = false;
            DisableRequiredByNativeForFieldsAndProperties = KeepOverloadsOfRequiredByNative = GenerateLinkXmlForTroubleshooting = Verify = false;

            foreach (var arg in args)
            {
                // Only the first '=' splits the argument, so --out=a=b gives the value a=b. An
                // argument without '=' gets a null value, which Value rejects for options that
                // need one. Switches ignore any value, so --verify=no still sets Verify.
                var separator = arg.IndexOf('=');
                var name = separator < 0 ? arg : arg.Substring(0, separator);
                var value = separator < 0 ? null : arg.Substring(separator + 1);
                switch (name)
                {
                    case "--out": OutputDirectory = Value(name, value); break;
                    case "--include-assembly":
                        // Value throws first when the value is missing, so value is non-null here.
                        // A relative path is checked against the current directory.
                        if (!File.Exists(Value(name, value)))
                            throw new ArgumentException($"root assembly not found: {value}");
                        IncludeAssemblies.Add(value);
                        break;
                    case "--include-directory": IncludeDirectories.Add(Value(name, value)); break;
                    case "--dotnetprofile": Profile = OneOf(name, value, "unityaot", "legacy", "dots"); break;
                    case "--dotnetruntime": Runtime = OneOf(name, value, "mono", "il2cpp"); break;
                    case "--used-attrs-only": KeepUsedAttributeTypesOnly = true; break;
                    case "--engine-modules-asset-file": EngineModulesAssetFile = Value(name, value); break;
                    case "--editor-data-file": EditorDataFile = Value(name, value); break;
                    case "--enable-engine-module-stripping": EnableEngineModuleStripping = true; break;
                    case "--disable-engine-module-support": DisableEngineModuleSupport = true; break;
                    case "--engine-stripping-flag":
                        EngineStrippingFlag.Add((EngineStrippingFlags)Enum.Parse(typeof(EngineStrippingFlags), OneOf(name, value, Enum.GetNames(typeof(EngineStrippingFlags)))));
                        break;
                    case "--disable-required-by-native-for-fields-and-properties": DisableRequiredByNativeForFieldsAndProperties = true; break;
                    case "--keep-overloads-of-required-by-native": KeepOverloadsOfRequiredByNative = true; break;
                    case "--generate-link-xml-for-troubleshooting": GenerateLinkXmlForTroubleshooting = true; break;
                    case "--verify": Verify = true; break;
                    default: throw new ArgumentException($"unknown option: {arg}");
                }
            }

            // This is checked only after all arguments, so an --out anywhere on the line satisfies
            // it. A repeated --out keeps the last value.
            if (OutputDirectory == null)
                throw new ArgumentException("missing --out=DIR");
            if (IncludeAssemblies.Count == 0)
                throw new ArgumentException("missing --include-assembly=FILE");
        }

        /// <summary>
        /// Both null and empty values fail, with a message that names the option.
        /// </summary>
        static string Value(string name, string value) => string.IsNullOrEmpty(value) ? throw new ArgumentException($"{name} needs a value") : value;

        /// <summary>
        /// Example: --dotnetruntime=IL2CPP fails, because Array.IndexOf compares strings exactly
        /// and is case-sensitive.
        /// </summary>
        static string OneOf(string name, string value, params string[] allowed) =>
            Array.IndexOf(allowed, value) >= 0 ? value : throw new ArgumentException($"{name} takes one of {string.Join(", ", allowed)}");
    }
}
