using MineLia.System.Compat;
using MineLia.System.Constants.i18n.en;

namespace MineLia.Providers.i18n;

/// <summary>
/// Backend and service textual localizer. It only supports "ro" and "en" languages.
/// If an unsupported language is provided, it defaults to English and sets the device language as the language.
/// </summary>
public static class i18nProvider
{
    private static readonly string[] SUPPORTED_LANGUAGES = ["en", "ro"];

    /// <summary>
    /// Starts as "ro" until InitializeAsync runs, so early lookups return Romanian text.
    /// </summary>
    private static string _language = "ro";

    public static event EventHandler<string>? LanguageChanged;

    /// <summary>
    /// Loads the "language" key from secure storage uses it to set the language. No language is present, or if it is empty, it uses the device language; 
    /// also stores the device language into the securestorage.
    /// </summary>
    public static async Task InitializeAsync()
    {
        string? savedLanguage = await SecureStorage.Default.GetAsync("language");
        // An empty stored value counts as absent and is replaced with the device language.
        if (!string.IsNullOrEmpty(savedLanguage))
        {
            SetLanguage(savedLanguage);
        }
        else
        {
            string deviceLanguage = GetDeviceLanguage();
            // Stored before SetLanguage so later starts keep this choice even if the device
            // culture changes.
            await SecureStorage.Default.SetAsync("language", deviceLanguage);
            SetLanguage(deviceLanguage);
        }
    }

    private static string GetDeviceLanguage()
    {
        // Only the two-letter ISO code is compared, so any regional variant such as ro-RO matches
        // "ro".
        string deviceLang = global::System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
        if (!SUPPORTED_LANGUAGES.Contains(deviceLang))
        {
            return "en"; // Fallback to English if device language is unsupported.
        }

        return deviceLang;
    }
    public static string GetCurrentLanguage()
    {
        return _language;
    }

    /// <summary>
    /// Sets the current language. Sets it to English if an unsupported language is provided.
    /// </summary>
    /// <remarks>
    /// Upon setting, it emits a LanguageChanged event, which can be subscribed to in order to react to changes. Meantime,
    /// it checks if the language is already set, to avoid triggering LanguageChanged, unnecessarily.
    /// </remarks>
    public static void SetLanguage(string language)
    {
        // Any value outside "en" and "ro", including case variants like "RO", falls back to
        // English.
        string languageToSet = SUPPORTED_LANGUAGES.Contains(language) ? language : "en";
        // Returning early prevents LanguageChanged from firing when nothing changed.
        if (_language == languageToSet) return;
        
        _language = languageToSet;
        // Static event with a null sender; subscribers that are never removed stay alive for the
        // app's lifetime.
        LanguageChanged?.Invoke(null, languageToSet);
    }

    /// <summary>
    /// Retrieve the text for the corresponding UI element.
    /// </summary>
    /// <param name="key">Text key.</param>
    /// <returns>Localized UI texts.</returns>
    /// <remarks>Returns the key if case the text associated with the key is unobtainable.</remarks>
    public static string GetUIText(string key)
    {
        // Every language other than "ro" reads the English tables.
        if ((_language == "ro" ? MineLia.System.Constants.i18n.ro.ConstantUIText.Texts : ConstantUIText.Texts).TryGetValue(key, out string? text))
        {
            return text;
        }
        
        return key;
    }

    /// <summary>
    /// Retrieve the formatted text for the corresponding UI element's.
    /// </summary>
    /// <param name="key">Text key.</param>
    /// <param name="args">Arguments used for the string format.</param>
    /// <returns>Localized UI texts.</returns>
    /// <remarks>Returns the key if case the text associated with the key is unobtainable.</remarks>
    public static string GetUIText(string key, params object[] args)
    {
        string text = GetUIText(key);
        // When the key is missing, the key itself becomes the format string, so braces in it can
        // make string.Format throw.
        return args.Length == 0 ? text : string.Format(text, args);
    }

    /// <summary>
    /// Retrieve the text for the corresponding messages element' s.
    /// </summary>
    /// <param name="key">Text key.</param>
    /// <returns>Localized message' s texts.</returns>
    /// <remarks>Returns the key if case the text associated with the key is unobtainable.</remarks>
    public static string GetMessage(string key)
    {
        if ((_language == "ro" ? MineLia.System.Constants.i18n.ro.ConstantMessages.Messages : ConstantMessages.Messages).TryGetValue(key, out string? text))
        {
            return text;
        }
        
        return key;
    }

    /// <summary>
    /// Retrieve the formatted text for the corresponding message' s elements.
    /// </summary>
    /// <param name="key">Text key.</param>
    /// <param name="args">Arguments used for the string format.</param>
    /// <returns>Localized UI texts.</returns>
    /// <remarks>Returns the key if case the text associated with the key is unobtainable.</remarks>
    public static string GetMessage(string key, params object[] args)
    {
        string text = GetMessage(key);
        return args.Length == 0 ? text : string.Format(text, args);
    }
}
