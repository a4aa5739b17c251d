// Stand-in for Mechanical3 (outside library, not served): Mechanical3.Misc.MechanicalVersion.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Mechanical3.Core;
using Newtonsoft.Json.Linq;

namespace Mechanical3.Misc
{
    /// <summary>
    /// The version of an application, read from an embedded JSON resource of the form
    /// <c>{"version":"1.2.3","buildCount":45}</c>: <see cref="Version"/> has two or three parts, so
    /// that "{Version}.{VersionBuildCount}" is a valid <see cref="System.Version"/>.
    /// </summary>
    public class MechanicalVersion
    {
        public MechanicalVersion(Assembly assembly, string resourceName)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly)).StoreFileLine();
            if (string.IsNullOrEmpty(resourceName))
                throw new ArgumentNullException(nameof(resourceName)).StoreFileLine();

            JObject json;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Embedded resource not found!").Store(nameof(resourceName), resourceName).Store("assembly", assembly.FullName);

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    json = JObject.Parse(reader.ReadToEnd());
            }

            try
            {
                Version = System.Version.Parse((string)json["version"]);
                VersionBuildCount = (int)json["buildCount"];
            }
            catch (Exception ex)
            {
                throw new FormatException("Invalid version resource!", ex).Store(nameof(resourceName), resourceName);
            }

            if (Version.Revision >= 0)
                throw new FormatException("The version must have at most three parts!").Store("version", Version);
            if (VersionBuildCount < 0)
                throw new FormatException("The build count must not be negative!").Store("buildCount", VersionBuildCount);
        }

        /// <summary>
        /// The version number, such as 1.2.3.
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// The number of the build of this version.
        /// </summary>
        public int VersionBuildCount { get; }
    }
}
