using System.Linq;

namespace AlreTro
{
    /// <summary>
    /// The types that System.Net.WebRequest creates by name: with the .NET 2.0 profile, from its configuration (the section
    /// and the creators it names); with the Unity profile, which reads no configuration, the creators it registers itself.
    /// </summary>
    public static class WebRequestDependencies
    {
        public static readonly string[] UnityProfile =
        {
            "System.Net.HttpRequestCreator",
            "System.Net.FileWebRequestCreator",
            "System.Net.FtpWebRequestCreator"
        };

        public static readonly string[] Net20Profile = UnityProfile.Concat(new[]
        {
            "System.Net.Configuration.WebRequestModulesSection",
            "System.Net.Configuration.WebRequestModuleElement"
        }).ToArray();
    }
}
