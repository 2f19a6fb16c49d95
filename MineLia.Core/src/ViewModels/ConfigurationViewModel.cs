/*
 * Holds the language choice and the app version text for a configuration screen. It reads the
 * current language from i18nProvider and keeps edits local until SaveLanguageAsync. That method
 * stores the code in SecureStorage under "language", then applies it. Unknown codes are shown as
 * the raw code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MineLia.Providers.i18n;
using MineLia.System.Compat;
using MineLia.System.Configuration;

namespace MineLia.ViewModels
{
    public class ConfigurationViewModel : BaseViewModel
    {
        private string _selectedLanguage = "ro";
        private readonly Dictionary<string, string> _languageDisplayNames = new()
        {
            { "en", "English" },
            { "ro", "Română" }
        };

        public List<string> AvailableLanguages => ["en", "ro"];

        /// <summary>
        /// Renders as "Display (Build)" from the two AppVersion values, read again on each access.
        /// </summary>
        public string AppVersionText => $"{AppVersion.Display} ({AppVersion.Build})";

        public ConfigurationViewModel()
        {
            _selectedLanguage = i18nProvider.GetCurrentLanguage();
        }

        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (_selectedLanguage != value)
                {
                    _selectedLanguage = value;
                    // CallerMemberName supplies "SelectedLanguage" here, since the call is made
                    // from inside that setter.
                    OnPropertyChanged();
                }
            }
        }

        public string GetLanguageDisplayName(string languageCode)
        {
            return _languageDisplayNames.TryGetValue(languageCode, out var displayName) ? displayName : languageCode;
        }

        public async Task SaveLanguageAsync()
        {
            // An empty selection is neither stored nor applied, so the saved language stays
            // unchanged.
            if (!string.IsNullOrEmpty(_selectedLanguage))
            {
                await SecureStorage.Default.SetAsync("language", _selectedLanguage);
                i18nProvider.SetLanguage(_selectedLanguage);
            }
        }
    }
}
