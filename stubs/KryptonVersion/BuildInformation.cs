// Stand-in for the KryptonVersion library (not available): build numbers read from the assembly version.
using System.Reflection;

namespace KryptonVersion
{
    public class BuildInformation
    {
        private readonly System.Version mVersion = typeof(BuildInformation).Assembly.GetName().Version;

        public string GetReleaseNumber() => $"{mVersion.Major}.{mVersion.Minor}";

        public string GetRevisionString() => $".{mVersion.Build}";

        public string GetBuildNumber() => mVersion.Revision.ToString();
    }
}
