// Stand-in for Jotunn's localization: a JSON translation file is parsed with Newtonsoft.Json and
// its words are handed to the game's Localization when they are for the selected language.
using System.Collections.Generic;
using Jotunn.Entities;
using Newtonsoft.Json;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public void AddJsonFile(string language, string fileContent)
        {
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (KeyValuePair<string, string> word in JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent))
            {
                Localization.instance.AddWord(word.Key, word.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;
    }
}
