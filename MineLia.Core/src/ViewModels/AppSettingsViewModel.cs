/*
 * Holds the language choice for a settings screen. It starts from the language i18nProvider
 * reports as current and lets the UI change SelectedLanguage with a change notification. Nothing
 * switches until SaveLanguageAsync, which writes the code to SecureStorage under "language" and
 * then applies it through i18nProvider.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLia.Providers.i18n;
using MineLia.System.Compat;

namespace MineLia.ViewModels
{
    public class AppSettingsViewModel : BaseViewModel
    {
        private string _selectedLanguage = "ro";
        private readonly Dictionary<string, string> _languageDisplayNames = new()
        {
            { "en", "English" },
            { "ro", "Română" }
        };

        /// <summary>
        /// A new list is built on each read, so callers cannot change the offered languages through
        /// it.
        /// </summary>
        public List<string> AvailableLanguages => new() { "en", "ro" };

        public AppSettingsViewModel()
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
                    OnPropertyChanged(nameof(SelectedLanguage));
                }
            }
        }

        public string GetLanguageDisplayName(string languageCode)
        {
            // Codes without a display name fall back to the code itself; for example, "de" is
            // shown as "de".
            return _languageDisplayNames.TryGetValue(languageCode, out var displayName) ? displayName : languageCode;
        }


        public async Task SaveLanguageAsync()
        {
            if (!string.IsNullOrEmpty(_selectedLanguage))
            {
                // The code is stored before it is applied, so if the write throws, SetLanguage is
                // never reached.
                await SecureStorage.Default.SetAsync("language", _selectedLanguage);
                i18nProvider.SetLanguage(_selectedLanguage);
            }
        }
    }
}
