using System.Globalization;
using System.Resources;

namespace BatteryTester_BT1100hd
{
    /// <summary>
    /// Looks up UI texts by key in the current UI language. The English texts are
    /// Resources/Translations.resx, compiled into the program.
    /// </summary>
    public static class Translator
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("BatteryTester_BT1100hd.Resources.Translations", typeof(Translator).Assembly);

        public static string getCurrentValue(string key)
        {
            return resourceManager.GetString(key, CultureInfo.CurrentUICulture);
        }
    }
}
