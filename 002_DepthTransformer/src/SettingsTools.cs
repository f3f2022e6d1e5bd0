using System;
using System.Windows;

namespace DepthTransformer
{
    class SettingsTools
    {
        /// <summary>
        /// Puts the dictionary of the given language into the application's resources in place of
        /// the other one: 0 简体中文, 1 English, the order of Settings' language list.
        /// </summary>
        public static void ResetLanguage(int language)
        {
            string source = language == 1 ? "en-US" : "zh-CN";
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            // The application's resources hold only the language dictionary.
            dictionaries.Clear();
            dictionaries.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/src/Themes/Language/{source}.xaml") });
        }
    }
}
