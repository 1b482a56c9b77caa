using System.IO;
using System.Reflection;
using Jotunn.Managers;

namespace NoHammerBuildMenu
{
    /// <summary>
    /// Loads the translation files embedded in the assembly.
    /// </summary>
    internal static class Translations
    {
        private const string ResourcePrefix = "NoHammerBuildMenu.Translations.";
        private const string ResourceSuffix = ".json";

        /// <summary>
        /// Adds every embedded JSON translation resource to the Jotunn localization,
        /// using the part of the resource name between prefix and suffix as the language.
        /// </summary>
        public static void Load()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            var assembly = Assembly.GetExecutingAssembly();
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                // Ordinal matching keeps the current culture from affecting resource names.
                if (!resource.StartsWith(ResourcePrefix, System.StringComparison.Ordinal)
                    || !resource.EndsWith(ResourceSuffix, System.StringComparison.Ordinal))
                {
                    continue;
                }
                // The language is the text between prefix and suffix. For example,
                // "NoHammerBuildMenu.Translations.German.json" has 42 chars; 42 - 31 - 5 leaves 6,
                // "German".
                string language = resource.Substring(
                    ResourcePrefix.Length, resource.Length - ResourcePrefix.Length - ResourceSuffix.Length);
                // The reader also disposes the resource stream.
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
                {
                    localization.AddJsonFile(language, reader.ReadToEnd());
                }
            }
        }
    }
}
