/*
 * Holds the lookup keys the user interface uses to fetch translated text, one string constant per
 * piece of on-screen wording. The keys are grouped roughly by screen: device connection,
 * configuration, status hub, licensing, debugging, startup steps, cloud pairing and the SHOPIFY_
 * tabs. The class has no behaviour and no state, so what matters is the string value, which each
 * language's translation data must contain. Because every member is const, its value is copied
 * into the calling code when that code is compiled. A changed value therefore reaches another
 * assembly only after that assembly is rebuilt. Inside this namespace an unqualified System
 * resolves to MineLia.System, so code here that needs the base library must write global::System.
 */
namespace MineLia.System.Constants.i18n;
/// <summary>
/// Each value is spelled exactly like its constant's name. Because C# forbids two members with the
/// same name, no two keys in this class can share a value. Keep that pairing when adding a key, so
/// a lookup miss can be traced straight to the constant.
/// </summary>
public static class ConstantUITextKeys
{
    /// <summary>
    /// Changing a value here changes the lookup key for every screen that uses the constant. Every
    /// translation entry must be renamed along with it, or those screens lose their text.
    /// </summary>
    public const string NO_DEVICE_CONNECTED = "NO_DEVICE_CONNECTED";
    /// <summary>
    /// This key shares words with NO_DEVICE_CONNECTED but has no link to it. A screen that shows
    /// one while checking and the other afterwards needs both translated in each language, or one
    /// of the two states stays unresolved.
    /// </summary>
    public const string CHECKING_FOR_CONNECTED_DEVICE = "CHECKING_FOR_CONNECTED_DEVICE";
    /// <summary>
    /// Short generic keys such as this one are shared across dialogs and screens. Rewording the
    /// text behind them changes every place that uses them.
    /// </summary>
    public const string OK = "OK";
    /// <summary>
    /// The bare status words from here down to COPIED have no screen prefix, unlike most keys
    /// further down. Because they are const strings, they can also serve as switch case labels, so
    /// code that branches on a key can name the constant instead of repeating the text.
    /// </summary>
    public const string ERROR = "ERROR";
    public const string SUCCESS = "SUCCESS";
    public const string YES = "YES";
    public const string NO = "NO";
    public const string CANCEL = "CANCEL";
    public const string RETRY = "RETRY";
    /// <summary>
    /// This is the plain form of the pair described at CONNECTED_TO_COLON. Pick whichever key the
    /// layout expects instead of adding or trimming characters around the text that comes back.
    /// </summary>
    public const string CONNECTED_TO = "CONNECTED_TO";
    public const string UNKNOWN_DEVICE = "UNKNOWN_DEVICE";
    public const string UNKNOWN_ADDRESS = "UNKNOWN_ADDRESS";
    /// <summary>
    /// DEVICE_NAME and SERIAL_NUMBER are separate from DEVICE_SERIAL_LABEL and CLOUD_DEVICE_NAME
    /// further down. Reusing one of them on another screen would tie the wording of both screens
    /// together.
    /// </summary>
    public const string DEVICE_NAME = "DEVICE_NAME";
    public const string SERIAL_NUMBER = "SERIAL_NUMBER";
    /// <summary>
    /// LOADING is unrelated to LOADING_STARTING and the LOADING_STEP_ keys of the startup screen.
    /// They do not share a translation just because their names begin alike.
    /// </summary>
    public const string LOADING = "LOADING";
    public const string PAIRING = "PAIRING";
    /// <summary>
    /// CHECKING, PILL_DETAIL_CHECKING and CLOUD_PHASE_CHECKING are three different keys. Rewording
    /// the text of one leaves the other two as they are.
    /// </summary>
    public const string CHECKING = "CHECKING";
    public const string RUNNING = "RUNNING";
    public const string STOPPED = "STOPPED";
    /// <summary>
    /// COPIED is a different key from COPIED_TO_CLIPBOARD, which sits with CLICK_TO_COPY in the
    /// shared copy group near the end of the class.
    /// </summary>
    public const string COPIED = "COPIED";
    /// <summary>
    /// This is a separate key from CONNECTED_TO, so it needs its own entry in each language's
    /// translations. Filling in only one of the pair leaves the other unresolved.
    /// </summary>
    public const string CONNECTED_TO_COLON = "CONNECTED_TO_COLON";
    /// <summary>
    /// DISCONNECT, DISCONNECTING, DISCONNECTED, DISCONNECTED_TOAST and DISCONNECTED_FROM_TOAST are
    /// five keys. All of them are plain strings, so passing the wrong one still compiles, and the
    /// mistake only shows up as wrong text on screen.
    /// </summary>
    public const string DISCONNECT = "DISCONNECT";
    public const string DISCONNECTING = "DISCONNECTING";
    public const string CHOOSE_PAIRED_BLUETOOTH_DEVICE = "CHOOSE_PAIRED_BLUETOOTH_DEVICE";
    public const string REFRESH_DEVICE_LIST = "REFRESH_DEVICE_LIST";
    public const string CONNECT_TO_SELECTED_DEVICE = "CONNECT_TO_SELECTED_DEVICE";
    public const string CONNECTING = "CONNECTING";
    public const string TESTING = "TESTING";
    public const string BLUETOOTH_PERMISSION_REQUIRED = "BLUETOOTH_PERMISSION_REQUIRED";
    public const string ERROR_LOADING_DEVICES = "ERROR_LOADING_DEVICES";
    public const string NO_AVAILABLE_DEVICES_FOR_CONNECTION_METHOD = "NO_AVAILABLE_DEVICES_FOR_CONNECTION_METHOD";
    public const string NO_DEVICE_SELECTED = "NO_DEVICE_SELECTED";
    /// <summary>
    /// CONNECTION_TEST_FAILED, CONNECTION_ERROR, DEVICE_CONNECTION_ERROR and TEST_FAILED_TOAST each
    /// resolve to their own entry. Changing the wording of one failure message does not touch the
    /// others.
    /// </summary>
    public const string CONNECTION_TEST_FAILED = "CONNECTION_TEST_FAILED";
    public const string CONNECTION_ERROR = "CONNECTION_ERROR";
    public const string CONNECTION_WARNING = "CONNECTION_WARNING";
    public const string DEVICE_CONNECTION_ERROR = "DEVICE_CONNECTION_ERROR";
    public const string SERIAL_NOT_AVAILABLE = "SERIAL_NOT_AVAILABLE";
    public const string DISCONNECTED = "DISCONNECTED";
    public const string DISCONNECT_ERROR = "DISCONNECT_ERROR";
    public const string RECONNECTING_TO_DEVICE = "RECONNECTING_TO_DEVICE";
    public const string STOP_RECONNECTING = "STOP_RECONNECTING";
    public const string CHOOSE_SERIAL_PORT = "CHOOSE_SERIAL_PORT";
    public const string AUTO_REFRESHING_DEVICE_LIST = "AUTO_REFRESHING_DEVICE_LIST";
    /// <summary>
    /// CONFIGURATION, SHELL_CONFIGURATION and CONFIGURATION_HEADLINE are distinct keys. Check which
    /// one a screen reads before editing a translation that seems to affect the wrong place.
    /// </summary>
    public const string CONFIGURATION = "CONFIGURATION";
    public const string CONFIGURE_APPLICATION_SETTINGS = "CONFIGURE_APPLICATION_SETTINGS";
    public const string LANGUAGE = "LANGUAGE";
    public const string WINDOWS_FILE_PRINTING = "WINDOWS_FILE_PRINTING";
    public const string CONFIGURE_FILE_BASED_PRINTING_SETTINGS = "CONFIGURE_FILE_BASED_PRINTING_SETTINGS";
    /// <summary>
    /// NOT_AVAILABLE, NOT_SUPPORTED and SERIAL_NOT_AVAILABLE are separate entries, even though
    /// their text may end up similar in some languages.
    /// </summary>
    public const string NOT_AVAILABLE = "NOT_AVAILABLE";
    /// <summary>
    /// APP_SETTINGS, APP_SETTINGS_TITLE and CONFIGURE_APP_SETTINGS are distinct keys despite their
    /// similar names. Merging them into one value would make different screens resolve to the same
    /// text.
    /// </summary>
    public const string APP_SETTINGS = "APP_SETTINGS";
    public const string APP_SETTINGS_DESCRIPTION = "APP_SETTINGS_DESCRIPTION";
    public const string MINELIA_CLOUD_PAIRING = "MINELIA_CLOUD_PAIRING";
    public const string MINELIA_CLOUD_PAIRING_DESCRIPTION = "MINELIA_CLOUD_PAIRING_DESCRIPTION";
    /// <summary>
    /// PAIRING_CODE, ENTER_PAIRING_CODE and PAIRING_CODE_PLACEHOLDER have counterparts under the
    /// CLOUD_PAIRING_ prefix further down. The two groups are looked up independently.
    /// </summary>
    public const string PAIRING_CODE = "PAIRING_CODE";
    public const string ENTER_PAIRING_CODE = "ENTER_PAIRING_CODE";
    public const string PAIRING_CODE_PLACEHOLDER = "PAIRING_CODE_PLACEHOLDER";
    public const string CLEAR_CODE = "CLEAR_CODE";
    public const string PAIR_CASH_REGISTER = "PAIR_CASH_REGISTER";
    public const string ALREADY_PAIRED = "ALREADY_PAIRED";
    public const string APP_SETTINGS_TITLE = "APP_SETTINGS_TITLE";
    public const string CONFIGURE_APP_SETTINGS = "CONFIGURE_APP_SETTINGS";
    public const string DEBUGGING_TOOLS = "DEBUGGING_TOOLS";
    public const string VIEW_COMMUNICATION_LOGS = "VIEW_COMMUNICATION_LOGS";
    /// <summary>
    /// CLEAR_ALL_APP_DATA and CLEAR_ALL_DATA differ by one word, yet they are two keys. Deleting
    /// either constant makes every reference to it fail to compile, which is a quick way to find
    /// its uses.
    /// </summary>
    public const string CLEAR_ALL_APP_DATA = "CLEAR_ALL_APP_DATA";
    public const string CLEAR_ALL_DATA = "CLEAR_ALL_DATA";
    public const string CLEARING = "CLEARING";

    /// <summary>
    /// COMMUNICATION_LOG, COMMUNICATION_LOG_TITLE and VIEW_COMMUNICATION_LOGS are three keys for
    /// related wording on the logging screens.
    /// </summary>
    public const string COMMUNICATION_LOG = "COMMUNICATION_LOG";
    public const string DIRECTION = "DIRECTION";
    /// <summary>
    /// DEVICE_COLON pairs with DEVICE further down, in the same way CONNECTED_TO pairs with
    /// CONNECTED_TO_COLON. Each form needs its own translation.
    /// </summary>
    public const string DEVICE_COLON = "DEVICE_COLON";
    public const string CLEAR_LOGS = "CLEAR_LOGS";
    public const string REFRESH = "REFRESH";
    public const string COPY = "COPY";
    /// <summary>
    /// SELECT_CONNECTION_METHOD and CHOOSE_CONNECTION_METHOD are two keys with near-identical
    /// names. A call site that swaps them still compiles.
    /// </summary>
    public const string SELECT_CONNECTION_METHOD = "SELECT_CONNECTION_METHOD";
    public const string CHOOSE_CONNECTION_METHOD = "CHOOSE_CONNECTION_METHOD";
    public const string DEVICE_SELECTION_COMMUNICATION = "DEVICE_SELECTION_COMMUNICATION";
    /// <summary>
    /// The four CONNECTIVITY_OPTION_ keys form one set, with one key per connection choice. A new
    /// choice would take a fifth key with the same prefix, so that a prefix search finds all of
    /// them.
    /// </summary>
    public const string CONNECTIVITY_OPTION_BLUETOOTH = "CONNECTIVITY_OPTION_BLUETOOTH";
    public const string CONNECTIVITY_OPTION_SERIAL = "CONNECTIVITY_OPTION_SERIAL";
    public const string CONNECTIVITY_OPTION_USB = "CONNECTIVITY_OPTION_USB";
    public const string CONNECTIVITY_OPTION_LAN = "CONNECTIVITY_OPTION_LAN";
    public const string NETWORK_CONNECTION = "NETWORK_CONNECTION";
    public const string LAN_IP_ADDRESS = "LAN_IP_ADDRESS";
    public const string LAN_PORT = "LAN_PORT";
    public const string LAN_PORT_AUTODETECT_HINT = "LAN_PORT_AUTODETECT_HINT";
    /// <summary>
    /// The text behind this key is shown while a scan is running. Any placeholders in that text
    /// must line up with the arguments its callers supply.
    /// </summary>
    public const string LAN_PORT_SCAN_PROGRESS = "LAN_PORT_SCAN_PROGRESS";
    public const string DEVICE_SELECTION_CONFIGURATION = "DEVICE_SELECTION_CONFIGURATION";
    /// <summary>
    /// CONFIGURATION_OPTION_AUTOMATIC and CONFIGURATION_OPTION_MANUAL are the pair of mode labels
    /// under DEVICE_SELECTION_CONFIGURATION.
    /// </summary>
    public const string CONFIGURATION_OPTION_AUTOMATIC = "CONFIGURATION_OPTION_AUTOMATIC";
    public const string CONFIGURATION_OPTION_MANUAL = "CONFIGURATION_OPTION_MANUAL";
    public const string CASH_REGISTER_TYPE = "CASH_REGISTER_TYPE";
    public const string BAUD_RATE = "BAUD_RATE";
    /// <summary>
    /// The three CASH_REGISTER_TYPE_ keys share a prefix with the label key CASH_REGISTER_TYPE
    /// above them. Keep new entries under that prefix so the label and its choices stay easy to
    /// tell apart.
    /// </summary>
    public const string CASH_REGISTER_TYPE_DATECS = "CASH_REGISTER_TYPE_DATECS";
    public const string CASH_REGISTER_TYPE_DAISY = "CASH_REGISTER_TYPE_DAISY";
    public const string CASH_REGISTER_TYPE_TREMOL = "CASH_REGISTER_TYPE_TREMOL";
    /// <summary>
    /// MINELIA and APP_NAME are two keys. A screen showing the product name reads whichever one it
    /// was written against, so the two can differ per language.
    /// </summary>
    public const string MINELIA = "MINELIA";
    public const string STARTING_UP = "STARTING_UP";
    /// <summary>
    /// CONNECTION_SERVICE, SECRETS_SERVICE and CERTIFICATES_SERVICE are separate from the
    /// LOADING_STEP_ keys of the splash screen, even where both name the same startup work.
    /// </summary>
    public const string CONNECTION_SERVICE = "CONNECTION_SERVICE";
    public const string SECRETS_SERVICE = "SECRETS_SERVICE";
    public const string CERTIFICATES_SERVICE = "CERTIFICATES_SERVICE";
    public const string INITIALIZATION_COMPLETE = "INITIALIZATION_COMPLETE";
    public const string INITIALIZING = "INITIALIZING";
    /// <summary>
    /// REPORT_X and REPORT_Z have matching prompt keys, CONFIRM_REPORT_X and CONFIRM_REPORT_Z.
    /// Adding another report means adding both a label and a prompt.
    /// </summary>
    public const string REPORT_X = "REPORT_X";
    public const string REPORT_Z = "REPORT_Z";
    public const string ADD_CASH = "ADD_CASH";
    public const string REMOVE_CASH = "REMOVE_CASH";
    public const string DEVICE_CONNECTION = "DEVICE_CONNECTION";
    public const string CONNECT_TO_A_DEVICE = "CONNECT_TO_A_DEVICE";
    public const string WEBSITE = "WEBSITE";
    public const string API_DOCUMENTATION = "API_DOCUMENTATION";
    public const string SERVER_STATUS = "SERVER_STATUS";
    /// <summary>
    /// PAIRED, PAIRED_TO_CLOUD, PILL_DETAIL_PAIRED and CLOUD_PAIRING_STATUS_PAIRED are four keys.
    /// Each is looked up on its own.
    /// </summary>
    public const string PAIRED = "PAIRED";
    public const string PAIRED_TO_CLOUD = "PAIRED_TO_CLOUD";
    public const string CLOUD_COMMUNICATION = "CLOUD_COMMUNICATION";
    /// <summary>
    /// The SUCCESSFUL and UNSUCCESSFUL names differ only by a two-letter prefix. Swapping them at a
    /// call site compiles without complaint but inverts the message.
    /// </summary>
    public const string CLOUD_COMMUNICATION_SUCCESSFUL = "CLOUD_COMMUNICATION_SUCCESSFUL";
    public const string CLOUD_COMMUNICATION_UNSUCCESSFUL = "CLOUD_COMMUNICATION_UNSUCCESSFUL";
    /// <summary>
    /// The retry delay is supplied at display time, so each translation must keep whatever slot its
    /// caller fills.
    /// </summary>
    public const string CLOUD_RETRY_IN_SECONDS = "CLOUD_RETRY_IN_SECONDS";
    public const string CONFIRM_REPORT_X = "CONFIRM_REPORT_X";
    public const string CONFIRM_REPORT_Z = "CONFIRM_REPORT_Z";
    public const string MONITOR_STATUS_OF_SERVERS = "MONITOR_STATUS_OF_SERVERS";
    /// <summary>
    /// SECURE_SERVER and LOCAL_SERVER each have _ADDRESS, _LABEL and PILL_ variants spread through
    /// the class. Search by both names to find every entry for one server.
    /// </summary>
    public const string SECURE_SERVER = "SECURE_SERVER";
    public const string LOCAL_SERVER = "LOCAL_SERVER";
    public const string ADDRESS = "ADDRESS";
    public const string REFRESH_STATUS = "REFRESH_STATUS";
    public const string SECURE_SERVER_ADDRESS = "SECURE_SERVER_ADDRESS";
    public const string LOCAL_SERVER_ADDRESS = "LOCAL_SERVER_ADDRESS";

    // Windows file-based printing configuration.
    public const string WINDOWS_FILE_PRINTING_TITLE = "WINDOWS_FILE_PRINTING_TITLE";
    /// <summary>
    /// This key and WINDOWS_FILE_PRINTING_TITLE belong with WINDOWS_FILE_PRINTING above, but they
    /// are separate keys. Each needs its own translation entry.
    /// </summary>
    public const string SPECIFY_PATH_FOR_FILE_PRINTING = "SPECIFY_PATH_FOR_FILE_PRINTING";
    public const string FILE_PRINTING_PATH = "FILE_PRINTING_PATH";
    public const string ENTER_DIRECTORY_PATH_FOR_PRINT_FILES = "ENTER_DIRECTORY_PATH_FOR_PRINT_FILES";
    /// <summary>
    /// ENTER_DIRECTORY_PATH_PLACEHOLDER and ENTER_DIRECTORY_PATH_FOR_PRINT_FILES share a long
    /// prefix but are two keys.
    /// </summary>
    public const string ENTER_DIRECTORY_PATH_PLACEHOLDER = "ENTER_DIRECTORY_PATH_PLACEHOLDER";
    public const string BROWSE = "BROWSE";
    public const string SAVE_PATH = "SAVE_PATH";
    public const string NOT_SUPPORTED = "NOT_SUPPORTED";

    // Status hub + shell.
    public const string APP_NAME = "APP_NAME";
    /// <summary>
    /// The SHELL_ keys are split: four here, and SHELL_CLOUD and SHELL_LICENSE further down. Search
    /// by prefix, not by position, to see the full set.
    /// </summary>
    public const string SHELL_STATUS = "SHELL_STATUS";
    public const string SHELL_DEVICES = "SHELL_DEVICES";
    public const string SHELL_CONFIGURATION = "SHELL_CONFIGURATION";
    public const string SHELL_DEBUG = "SHELL_DEBUG";
    public const string BACK = "BACK";
    public const string MENU = "MENU";
    /// <summary>
    /// The _HEADLINE and _CAPTION pair used here repeats for DEVICES_, CONFIGURATION_, DEBUG_ and
    /// CLOUD_CONNECT_. A new screen in the same style needs both halves.
    /// </summary>
    public const string STATUS_HEADLINE = "STATUS_HEADLINE";
    public const string STATUS_CAPTION = "STATUS_CAPTION";
    /// <summary>
    /// STATUS_NO_DEVICE_TITLE, _BODY and _ACTION are one trio for the no-device state. They are
    /// unrelated to NO_DEVICE_CONNECTED.
    /// </summary>
    public const string STATUS_NO_DEVICE_TITLE = "STATUS_NO_DEVICE_TITLE";
    public const string STATUS_NO_DEVICE_BODY = "STATUS_NO_DEVICE_BODY";
    public const string STATUS_NO_DEVICE_ACTION = "STATUS_NO_DEVICE_ACTION";
    /// <summary>
    /// The PILL_ keys name the status indicators, and the PILL_DETAIL_ keys give the state text
    /// shown beside them. A new indicator state needs a new PILL_DETAIL_ key, not a reused label
    /// key.
    /// </summary>
    public const string PILL_LOCAL_SERVER = "PILL_LOCAL_SERVER";
    public const string PILL_SECURE_SERVER = "PILL_SECURE_SERVER";
    public const string PILL_CLOUD_SYNC = "PILL_CLOUD_SYNC";
    public const string PILL_DEVICE = "PILL_DEVICE";
    public const string PILL_DETAIL_LISTENING = "PILL_DETAIL_LISTENING";
    public const string PILL_DETAIL_STARTING = "PILL_DETAIL_STARTING";
    public const string PILL_DETAIL_CHECKING = "PILL_DETAIL_CHECKING";
    public const string PILL_DETAIL_CONNECTED = "PILL_DETAIL_CONNECTED";
    public const string PILL_DETAIL_OFFLINE = "PILL_DETAIL_OFFLINE";
    public const string PILL_DETAIL_ONLINE = "PILL_DETAIL_ONLINE";
    public const string PILL_DETAIL_PAIRED = "PILL_DETAIL_PAIRED";
    /// <summary>
    /// PILL_DETAIL_TRANSPORT_UNAVAILABLE is the indicator text, while
    /// HARDWARE_TRANSPORT_UNAVAILABLE and its _DETAIL key are separate entries for the devices
    /// screen.
    /// </summary>
    public const string PILL_DETAIL_TRANSPORT_UNAVAILABLE = "PILL_DETAIL_TRANSPORT_UNAVAILABLE";
    /// <summary>
    /// PILL_DETAIL_NO_DEVICE_PAIRED, NO_DEVICE_PAIRED_ERROR and NO_DEVICE_PAIRED_DISPLAY are three
    /// keys for one condition. Rewording one leaves the other two unchanged.
    /// </summary>
    public const string PILL_DETAIL_NO_DEVICE_PAIRED = "PILL_DETAIL_NO_DEVICE_PAIRED";
    public const string PILL_DETAIL_WAITING_FOR_CERTIFICATE = "PILL_DETAIL_WAITING_FOR_CERTIFICATE";
    public const string RECENT_ACTIVITY = "RECENT_ACTIVITY";
    public const string NO_TRAFFIC_YET = "NO_TRAFFIC_YET";
    public const string PAIR_THE_POS = "PAIR_THE_POS";
    public const string LOCAL_SERVER_LABEL = "LOCAL_SERVER_LABEL";
    public const string SECURE_SERVER_LABEL = "SECURE_SERVER_LABEL";
    public const string DEVICES_HEADLINE = "DEVICES_HEADLINE";
    public const string DEVICES_CAPTION = "DEVICES_CAPTION";
    public const string HARDWARE_TRANSPORT_UNAVAILABLE = "HARDWARE_TRANSPORT_UNAVAILABLE";
    public const string HARDWARE_TRANSPORT_UNAVAILABLE_DETAIL = "HARDWARE_TRANSPORT_UNAVAILABLE_DETAIL";
    public const string DEVICE_NOT_RESPONDING_WARNING = "DEVICE_NOT_RESPONDING_WARNING";
    public const string VAT_RATES_NOT_CONFIGURED_WARNING = "VAT_RATES_NOT_CONFIGURED_WARNING";
    public const string VAT_RATES_NOT_CONFIGURED_DETAIL = "VAT_RATES_NOT_CONFIGURED_DETAIL";
    /// <summary>
    /// The VAT_RATES_REREAD keys cover the action, the in-progress text and three outcomes. FAILED,
    /// STILL_MISSING and OK are separate results, so a caller showing an outcome has to pick among
    /// three keys.
    /// </summary>
    public const string VAT_RATES_REREAD = "VAT_RATES_REREAD";
    public const string VAT_RATES_REREADING = "VAT_RATES_REREADING";
    public const string VAT_RATES_REREAD_FAILED = "VAT_RATES_REREAD_FAILED";
    public const string VAT_RATES_REREAD_STILL_MISSING = "VAT_RATES_REREAD_STILL_MISSING";
    public const string VAT_RATES_REREAD_OK = "VAT_RATES_REREAD_OK";
    /// <summary>
    /// The five VAT_RATES_DECLARATION_ keys belong to one confirmation view: title, caption,
    /// footnote and two actions.
    /// </summary>
    public const string VAT_RATES_DECLARATION_TITLE = "VAT_RATES_DECLARATION_TITLE";
    public const string VAT_RATES_DECLARATION_CAPTION = "VAT_RATES_DECLARATION_CAPTION";
    public const string VAT_RATES_DECLARATION_FOOTNOTE = "VAT_RATES_DECLARATION_FOOTNOTE";
    public const string VAT_RATES_DECLARATION_CONFIRM = "VAT_RATES_DECLARATION_CONFIRM";
    public const string VAT_RATES_DECLARATION_CHANGE = "VAT_RATES_DECLARATION_CHANGE";
    /// <summary>
    /// Note the singular VAT_RATE_ prefix on these two keys, unlike the plural VAT_RATES_ on their
    /// neighbours. Referring to the constant catches a mistyped name at compile time, while a
    /// typed-out string would not.
    /// </summary>
    public const string VAT_RATE_STANDARD_DESCRIPTION = "VAT_RATE_STANDARD_DESCRIPTION";
    public const string VAT_RATE_REDUCED_DESCRIPTION = "VAT_RATE_REDUCED_DESCRIPTION";
    public const string VAT_RATES_CARD_TITLE = "VAT_RATES_CARD_TITLE";
    public const string VAT_RATES_CARD_CAPTION = "VAT_RATES_CARD_CAPTION";
    public const string VAT_RATES_CARD_DECLARED_LABEL = "VAT_RATES_CARD_DECLARED_LABEL";
    public const string VAT_RATES_CARD_NOT_DECLARED = "VAT_RATES_CARD_NOT_DECLARED";
    public const string CONNECTION_SETTINGS = "CONNECTION_SETTINGS";
    public const string CONNECTIVITY = "CONNECTIVITY";
    public const string MODE = "MODE";
    public const string CASH_REGISTER_LABEL = "CASH_REGISTER_LABEL";
    /// <summary>
    /// PAIRED_BLUETOOTH_DEVICES is a separate key from CHOOSE_PAIRED_BLUETOOTH_DEVICE near the top
    /// of the class.
    /// </summary>
    public const string PAIRED_BLUETOOTH_DEVICES = "PAIRED_BLUETOOTH_DEVICES";
    public const string AVAILABLE_SERIAL_PORTS = "AVAILABLE_SERIAL_PORTS";
    public const string BLUETOOTH_LIST_NOTE = "BLUETOOTH_LIST_NOTE";
    public const string SERIAL_LIST_NOTE = "SERIAL_LIST_NOTE";
    public const string PICKER_PLACEHOLDER_TITLE = "PICKER_PLACEHOLDER_TITLE";
    public const string PICKER_PLACEHOLDER_BODY = "PICKER_PLACEHOLDER_BODY";
    /// <summary>
    /// CONNECT_BUTTON is distinct from CONNECT_TO_SELECTED_DEVICE, and TEST_CONNECTION is distinct
    /// from TESTING.
    /// </summary>
    public const string CONNECT_BUTTON = "CONNECT_BUTTON";
    public const string TEST_CONNECTION = "TEST_CONNECTION";
    public const string FORGET_DEVICE = "FORGET_DEVICE";
    /// <summary>
    /// CONNECT_SUCCESS_TOAST and CONNECT_SUCCESS_GENERIC are two variants. A caller picks one of
    /// them, and each needs a translation.
    /// </summary>
    public const string CONNECT_SUCCESS_TOAST = "CONNECT_SUCCESS_TOAST";
    public const string CONNECT_SUCCESS_GENERIC = "CONNECT_SUCCESS_GENERIC";
    public const string CONNECT_FAILED_TOAST = "CONNECT_FAILED_TOAST";
    public const string TEST_SUCCESS_TOAST = "TEST_SUCCESS_TOAST";
    public const string TEST_FAILED_TOAST = "TEST_FAILED_TOAST";
    public const string DISCONNECTED_TOAST = "DISCONNECTED_TOAST";
    public const string DISCONNECTED_FROM_TOAST = "DISCONNECTED_FROM_TOAST";
    public const string CONFIGURATION_HEADLINE = "CONFIGURATION_HEADLINE";
    public const string CONFIGURATION_CAPTION = "CONFIGURATION_CAPTION";
    /// <summary>
    /// TAB_GENERAL and TAB_CLOUD are grouped apart from the TAB_SHOPIFY_ keys further down, though
    /// all of them name tabs.
    /// </summary>
    public const string TAB_GENERAL = "TAB_GENERAL";
    public const string TAB_CLOUD = "TAB_CLOUD";
    public const string APPEARANCE = "APPEARANCE";
    public const string THEME = "THEME";
    /// <summary>
    /// The three THEME_ choices sit beside THEME and THEME_DESCRIPTION. Adding a theme choice needs
    /// another THEME_ key.
    /// </summary>
    public const string THEME_SYSTEM = "THEME_SYSTEM";
    public const string THEME_LIGHT = "THEME_LIGHT";
    public const string THEME_DARK = "THEME_DARK";
    public const string THEME_DESCRIPTION = "THEME_DESCRIPTION";
    /// <summary>
    /// LANGUAGE_SECTION, LANGUAGE and UI_LANGUAGE are three different keys.
    /// </summary>
    public const string LANGUAGE_SECTION = "LANGUAGE_SECTION";
    public const string UI_LANGUAGE = "UI_LANGUAGE";
    public const string LANGUAGE_COVERAGE_NOTE = "LANGUAGE_COVERAGE_NOTE";
    public const string ABOUT_SECTION = "ABOUT_SECTION";
    public const string APP_VERSION = "APP_VERSION";
    public const string CLOUD_PAIRING_HEADER = "CLOUD_PAIRING_HEADER";
    public const string CLOUD_PAIRING_PLACEHOLDER = "CLOUD_PAIRING_PLACEHOLDER";
    public const string DEVICE_SERIAL_LABEL = "DEVICE_SERIAL_LABEL";
    /// <summary>
    /// ACTIVATION_FAILED_TITLE and ACTIVATION_PROGRESS_CONTACTING are not part of the
    /// LICENSE_ACTIVATION_ERROR_ group further down.
    /// </summary>
    public const string ACTIVATION_FAILED_TITLE = "ACTIVATION_FAILED_TITLE";
    public const string NO_DEVICE_PAIRED_ERROR = "NO_DEVICE_PAIRED_ERROR";
    public const string ACTIVATION_PROGRESS_CONTACTING = "ACTIVATION_PROGRESS_CONTACTING";
    public const string NO_DEVICE_PAIRED_DISPLAY = "NO_DEVICE_PAIRED_DISPLAY";
    /// <summary>
    /// The LICENSE_BADGE_ and LICENSE_TYPE_ keys both exist for each license tier. Adding a tier
    /// means adding a key to both groups.
    /// </summary>
    public const string LICENSE_BADGE_ESSENTIAL = "LICENSE_BADGE_ESSENTIAL";
    public const string LICENSE_BADGE_COMMERCE = "LICENSE_BADGE_COMMERCE";
    /// <summary>
    /// The STATUS_UNLICENSED_, STATUS_AUTHORIZE_ and STATUS_AWAITING_ACTIVATION_ keys each come as
    /// title, body and an action.
    /// </summary>
    public const string STATUS_UNLICENSED_TITLE = "STATUS_UNLICENSED_TITLE";
    public const string STATUS_UNLICENSED_BODY = "STATUS_UNLICENSED_BODY";
    public const string STATUS_ACTIVATE_LICENSE = "STATUS_ACTIVATE_LICENSE";
    public const string STATUS_AUTHORIZE_TITLE = "STATUS_AUTHORIZE_TITLE";
    public const string STATUS_AUTHORIZE_BODY = "STATUS_AUTHORIZE_BODY";
    public const string STATUS_AUTHORIZE_DEVICE = "STATUS_AUTHORIZE_DEVICE";
    public const string STATUS_AWAITING_ACTIVATION_TITLE = "STATUS_AWAITING_ACTIVATION_TITLE";
    public const string STATUS_AWAITING_ACTIVATION_BODY = "STATUS_AWAITING_ACTIVATION_BODY";
    public const string STATUS_AWAITING_ACTIVATION_CANCEL = "STATUS_AWAITING_ACTIVATION_CANCEL";
    /// <summary>
    /// STATUS_ACTIVATION_LINK_EXPIRED and STATUS_ACTIVATE_LINK_HINT differ in ACTIVATION versus
    /// ACTIVATE, which is easy to mix up when typing the name.
    /// </summary>
    public const string STATUS_ACTIVATION_LINK_EXPIRED = "STATUS_ACTIVATION_LINK_EXPIRED";
    public const string LICENSE_ACTIVATED_TOAST = "LICENSE_ACTIVATED_TOAST";
    public const string DEVICE_AUTHORIZED_TOAST = "DEVICE_AUTHORIZED_TOAST";
    /// <summary>
    /// LICENSE_CONFIRM_CANCEL is its own key, apart from the generic CANCEL. Rewording one leaves
    /// the other as it is.
    /// </summary>
    public const string LICENSE_CONFIRM_TITLE = "LICENSE_CONFIRM_TITLE";
    public const string LICENSE_CONFIRM_BODY = "LICENSE_CONFIRM_BODY";
    public const string LICENSE_CONFIRM_CANNOT_UNDO = "LICENSE_CONFIRM_CANNOT_UNDO";
    public const string LICENSE_CONFIRM_ACCEPT = "LICENSE_CONFIRM_ACCEPT";
    public const string LICENSE_CONFIRM_CANCEL = "LICENSE_CONFIRM_CANCEL";
    public const string LICENSE_NO_DEVICE_CONNECTED = "LICENSE_NO_DEVICE_CONNECTED";
    public const string LICENSE_TYPE_ESSENTIAL = "LICENSE_TYPE_ESSENTIAL";
    public const string LICENSE_TYPE_COMMERCE = "LICENSE_TYPE_COMMERCE";
    public const string LICENSE_GENERIC = "LICENSE_GENERIC";
    /// <summary>
    /// The four LICENSE_ACTIVATION_ERROR_ keys give one message each for EXPIRED, CONFLICT,
    /// NOT_FOUND and GENERIC.
    /// </summary>
    public const string LICENSE_ACTIVATION_ERROR_EXPIRED = "LICENSE_ACTIVATION_ERROR_EXPIRED";
    public const string LICENSE_ACTIVATION_ERROR_CONFLICT = "LICENSE_ACTIVATION_ERROR_CONFLICT";
    public const string LICENSE_ACTIVATION_ERROR_NOT_FOUND = "LICENSE_ACTIVATION_ERROR_NOT_FOUND";
    public const string LICENSE_ACTIVATION_ERROR_GENERIC = "LICENSE_ACTIVATION_ERROR_GENERIC";
    public const string STATUS_ACTIVATE_LINK_HINT = "STATUS_ACTIVATE_LINK_HINT";
    public const string DEBUG_HEADLINE = "DEBUG_HEADLINE";
    public const string DEBUG_CAPTION = "DEBUG_CAPTION";
    public const string COMMUNICATION_LOG_TITLE = "COMMUNICATION_LOG_TITLE";
    public const string ENTRY_DETAIL_TITLE = "ENTRY_DETAIL_TITLE";
    /// <summary>
    /// SIMULATE_SENT and SIMULATE_RECEIVED are a pair of labels. Swapping them at a call site
    /// compiles but mislabels the direction.
    /// </summary>
    public const string SIMULATE_SENT = "SIMULATE_SENT";
    public const string SIMULATE_RECEIVED = "SIMULATE_RECEIVED";
    public const string CLEAR = "CLEAR";
    public const string TIMESTAMP = "TIMESTAMP";
    public const string DEVICE = "DEVICE";
    public const string PAYLOAD_HEX = "PAYLOAD_HEX";
    public const string SELECT_LOG_ENTRY_HINT = "SELECT_LOG_ENTRY_HINT";
    public const string LOG_RETENTION_NOTE = "LOG_RETENTION_NOTE";
    // Splash / loading screen.
    public const string LOADING_STARTING = "LOADING_STARTING";
    /// <summary>
    /// One key exists for each step shown on the startup screen. Adding a startup step needs a
    /// matching key here and an entry in every language.
    /// </summary>
    public const string LOADING_STEP_TRANSLATIONS = "LOADING_STEP_TRANSLATIONS";
    public const string LOADING_STEP_CERTIFICATES = "LOADING_STEP_CERTIFICATES";
    public const string LOADING_STEP_LOCAL_SERVER = "LOADING_STEP_LOCAL_SERVER";
    public const string LOADING_STEP_CLOUD_SYNC = "LOADING_STEP_CLOUD_SYNC";
    public const string LOADING_STEP_DEVICE_TRANSPORT = "LOADING_STEP_DEVICE_TRANSPORT";
    // Shopify Gateway step on the splash.
    public const string LOADING_STEP_SHOPIFY_GATEWAY = "LOADING_STEP_SHOPIFY_GATEWAY";
    /// <summary>
    /// LOADING_OPEN_ANYWAY and LOADING_SERVERS_FAILED belong to the splash screen, like the
    /// LOADING_STEP_ keys above.
    /// </summary>
    public const string LOADING_OPEN_ANYWAY = "LOADING_OPEN_ANYWAY";
    public const string LOADING_SERVERS_FAILED = "LOADING_SERVERS_FAILED";

    // Cloud pairing card.
    public const string CLOUD_PAIRING_DESCRIPTION = "CLOUD_PAIRING_DESCRIPTION";
    /// <summary>
    /// The CLOUD_PAIRING_ keys here sit apart from CLOUD_PAIRING_HEADER and
    /// CLOUD_PAIRING_PLACEHOLDER declared earlier. A prefix search finds all of them.
    /// </summary>
    public const string CLOUD_PAIRING_CODE = "CLOUD_PAIRING_CODE";
    public const string CLOUD_PAIRING_CODE_PLACEHOLDER = "CLOUD_PAIRING_CODE_PLACEHOLDER";
    public const string CLOUD_PAIRING_PAIR_BUTTON = "CLOUD_PAIRING_PAIR_BUTTON";
    public const string CLOUD_PAIRING_REFRESH_BUTTON = "CLOUD_PAIRING_REFRESH_BUTTON";
    public const string CLOUD_PAIRING_STATUS_PAIRED = "CLOUD_PAIRING_STATUS_PAIRED";
    public const string CLOUD_PAIRING_STATUS_NOT_PAIRED = "CLOUD_PAIRING_STATUS_NOT_PAIRED";
    public const string CLOUD_PAIRING_TENANT = "CLOUD_PAIRING_TENANT";
    public const string CLOUD_PAIRING_LOCATION = "CLOUD_PAIRING_LOCATION";
    public const string CLOUD_PAIRING_NO_SERIAL_HINT = "CLOUD_PAIRING_NO_SERIAL_HINT";
    /// <summary>
    /// SHELL_CLOUD and SHELL_LICENSE complete the SHELL_ set started near the status hub keys.
    /// </summary>
    public const string SHELL_CLOUD = "SHELL_CLOUD";
    public const string SHELL_LICENSE = "SHELL_LICENSE";

    // Cloud Sync tab.
    public const string CLOUD_CONNECT_HEADLINE = "CLOUD_CONNECT_HEADLINE";
    public const string CLOUD_CONNECT_CAPTION = "CLOUD_CONNECT_CAPTION";
    /// <summary>
    /// The three CLOUD_PHASE_ keys are separate from CHECKING, CONNECTING and
    /// PILL_DETAIL_CONNECTED.
    /// </summary>
    public const string CLOUD_PHASE_CHECKING = "CLOUD_PHASE_CHECKING";
    public const string CLOUD_PHASE_CONNECTING = "CLOUD_PHASE_CONNECTING";
    public const string CLOUD_PHASE_CONNECTED = "CLOUD_PHASE_CONNECTED";
    public const string CLOUD_CONNECTED_DETAIL = "CLOUD_CONNECTED_DETAIL";
    public const string CLOUD_FIRST_TIME_TITLE = "CLOUD_FIRST_TIME_TITLE";
    public const string CLOUD_FIRST_TIME_DESC = "CLOUD_FIRST_TIME_DESC";

    // Pairing handover UX.
    public const string CLOUD_PREVIEW_TITLE = "CLOUD_PREVIEW_TITLE";
    public const string CLOUD_PREVIEW_EXPIRES = "CLOUD_PREVIEW_EXPIRES";
    public const string CLOUD_PREVIEW_CONFIRM = "CLOUD_PREVIEW_CONFIRM";
    public const string CLOUD_PREVIEW_INVALID = "CLOUD_PREVIEW_INVALID";
    /// <summary>
    /// CLOUD_PAIR_ and CLOUD_PAIRING_ are different prefixes, so a prefix search for one misses the
    /// other.
    /// </summary>
    public const string CLOUD_PAIR_LICENSE_MISMATCH = "CLOUD_PAIR_LICENSE_MISMATCH";
    public const string CLOUD_PAIR_PLAN_FULL = "CLOUD_PAIR_PLAN_FULL";
    /// <summary>
    /// The CLOUD_HANDOVER_ keys form one group of consent, pending, outcome and retry text. Adding
    /// an outcome needs another key with this prefix.
    /// </summary>
    public const string CLOUD_HANDOVER_CONSENT_TITLE = "CLOUD_HANDOVER_CONSENT_TITLE";
    public const string CLOUD_HANDOVER_CONSENT_BODY = "CLOUD_HANDOVER_CONSENT_BODY";
    public const string CLOUD_HANDOVER_USE_THIS_DEVICE = "CLOUD_HANDOVER_USE_THIS_DEVICE";
    public const string CLOUD_HANDOVER_PENDING_TITLE = "CLOUD_HANDOVER_PENDING_TITLE";
    public const string CLOUD_HANDOVER_NUMBER_LABEL = "CLOUD_HANDOVER_NUMBER_LABEL";
    public const string CLOUD_HANDOVER_INSTRUCTION = "CLOUD_HANDOVER_INSTRUCTION";
    public const string CLOUD_HANDOVER_SECURITY_NOTE = "CLOUD_HANDOVER_SECURITY_NOTE";
    public const string CLOUD_HANDOVER_EXPIRES_IN = "CLOUD_HANDOVER_EXPIRES_IN";
    public const string CLOUD_HANDOVER_REJECTED = "CLOUD_HANDOVER_REJECTED";
    public const string CLOUD_HANDOVER_EXPIRED = "CLOUD_HANDOVER_EXPIRED";
    public const string CLOUD_HANDOVER_RETRY = "CLOUD_HANDOVER_RETRY";
    /// <summary>
    /// CLOUD_DEVICE_LABEL and CLOUD_DEVICE_NAME each come with a matching _PLACEHOLDER key.
    /// </summary>
    public const string CLOUD_DEVICE_LABEL = "CLOUD_DEVICE_LABEL";
    public const string CLOUD_DEVICE_LABEL_PLACEHOLDER = "CLOUD_DEVICE_LABEL_PLACEHOLDER";
    public const string CLOUD_DEVICE_NAME = "CLOUD_DEVICE_NAME";
    public const string CLOUD_DEVICE_NAME_PLACEHOLDER = "CLOUD_DEVICE_NAME_PLACEHOLDER";
    /// <summary>
    /// The three CLOUD_REVOKED_ keys give one message for each revocation case they are named
    /// after.
    /// </summary>
    public const string CLOUD_REVOKED_SWITCHED = "CLOUD_REVOKED_SWITCHED";
    public const string CLOUD_REVOKED_UNPAIRED = "CLOUD_REVOKED_UNPAIRED";
    public const string CLOUD_REVOKED_SESSION = "CLOUD_REVOKED_SESSION";

    // Shared copy-to-clipboard hint and confirmation toast.
    public const string CLICK_TO_COPY = "CLICK_TO_COPY";
    /// <summary>
    /// CLICK_TO_COPY is distinct from SHOPIFY_CLICK_CODE_TO_COPY further down, despite the similar
    /// wording.
    /// </summary>
    public const string COPIED_TO_CLIPBOARD = "COPIED_TO_CLIPBOARD";

    // Shopify Connection tab.
    public const string TAB_SHOPIFY = "TAB_SHOPIFY";
    public const string TAB_SHOPIFY_CONNECTION = "TAB_SHOPIFY_CONNECTION";
    public const string TAB_SHOPIFY_PENDING = "TAB_SHOPIFY_PENDING";
    public const string TAB_SHOPIFY_BLOCKED = "TAB_SHOPIFY_BLOCKED";
    public const string SHOPIFY_BLOCKED_HINT = "SHOPIFY_BLOCKED_HINT";
    /// <summary>
    /// SHOPIFY_BLOCKED_EMPTY, SHOPIFY_DEVICES_EMPTY and SHOPIFY_PENDING_EMPTY are separate
    /// empty-list messages, one for each list.
    /// </summary>
    public const string SHOPIFY_BLOCKED_EMPTY = "SHOPIFY_BLOCKED_EMPTY";

    // Shopify Devices tab.
    public const string TAB_SHOPIFY_DEVICES = "TAB_SHOPIFY_DEVICES";
    public const string SHOPIFY_DEVICES_ACTIVE = "SHOPIFY_DEVICES_ACTIVE";
    public const string SHOPIFY_DEVICES_HINT = "SHOPIFY_DEVICES_HINT";
    public const string SHOPIFY_DEVICES_EMPTY = "SHOPIFY_DEVICES_EMPTY";
    public const string SHOPIFY_DEVICE_PAIRED_LABEL = "SHOPIFY_DEVICE_PAIRED_LABEL";
    /// <summary>
    /// SHOPIFY_REVOKE and SHOPIFY_BLOCK each have a confirm title and body pair. A new confirmed
    /// action would follow the same _CONFIRM_TITLE and _CONFIRM_BODY pattern.
    /// </summary>
    public const string SHOPIFY_REVOKE = "SHOPIFY_REVOKE";
    public const string SHOPIFY_REVOKE_CONFIRM_TITLE = "SHOPIFY_REVOKE_CONFIRM_TITLE";
    public const string SHOPIFY_REVOKE_CONFIRM_BODY = "SHOPIFY_REVOKE_CONFIRM_BODY";
    public const string SHOPIFY_BLOCK_CONFIRM_TITLE = "SHOPIFY_BLOCK_CONFIRM_TITLE";
    public const string SHOPIFY_BLOCK_CONFIRM_BODY = "SHOPIFY_BLOCK_CONFIRM_BODY";

    // In-app pairing approval queue.
    public const string SHOPIFY_PENDING_SECTION = "SHOPIFY_PENDING_SECTION";
    public const string SHOPIFY_PENDING_HINT = "SHOPIFY_PENDING_HINT";
    public const string SHOPIFY_PENDING_EMPTY = "SHOPIFY_PENDING_EMPTY";
    public const string SHOPIFY_PENDING_STORE_LABEL = "SHOPIFY_PENDING_STORE_LABEL";
    public const string SHOPIFY_PENDING_DEVICE_LABEL = "SHOPIFY_PENDING_DEVICE_LABEL";
    /// <summary>
    /// Both a single and a plural form are kept so that each language can phrase the count itself.
    /// Callers pick one of the two keys depending on the count.
    /// </summary>
    public const string SHOPIFY_PENDING_TOAST_ONE = "SHOPIFY_PENDING_TOAST_ONE";
    public const string SHOPIFY_PENDING_TOAST_MANY = "SHOPIFY_PENDING_TOAST_MANY";

    // Shopify Gateway readiness.
    public const string PILL_SHOPIFY_GATEWAY = "PILL_SHOPIFY_GATEWAY";
    /// <summary>
    /// PILL_DETAIL_NOT_CONFIGURED sits here rather than with the other PILL_DETAIL_ keys, and it is
    /// separate from SHOPIFY_STATUS_NOT_CONFIGURED.
    /// </summary>
    public const string PILL_DETAIL_NOT_CONFIGURED = "PILL_DETAIL_NOT_CONFIGURED";
    public const string SHOPIFY_GATEWAY_SECTION = "SHOPIFY_GATEWAY_SECTION";
    public const string SHOPIFY_GATEWAY_DESCRIPTION = "SHOPIFY_GATEWAY_DESCRIPTION";

    // Shopify tab store connection, device code and reset.
    public const string SHOPIFY_CONNECT_STORE = "SHOPIFY_CONNECT_STORE";
    /// <summary>
    /// SHOPIFY_CONNECTING is its own key, apart from the generic CONNECTING.
    /// </summary>
    public const string SHOPIFY_CONNECTING = "SHOPIFY_CONNECTING";
    public const string SHOPIFY_STORE_SUBDOMAIN_LABEL = "SHOPIFY_STORE_SUBDOMAIN_LABEL";
    public const string SHOPIFY_STORE_SUBDOMAIN_WATERMARK = "SHOPIFY_STORE_SUBDOMAIN_WATERMARK";
    public const string SHOPIFY_STORE_SUBDOMAIN_HINT = "SHOPIFY_STORE_SUBDOMAIN_HINT";
    public const string SHOPIFY_STORE_SUBDOMAIN_REQUIRED = "SHOPIFY_STORE_SUBDOMAIN_REQUIRED";
    /// <summary>
    /// SHOPIFY_CHECKING_STORE, SHOPIFY_STORE_NOT_FOUND and SHOPIFY_STORE_CHECK_FAILED are distinct
    /// states. A not-found result and a failed check resolve to different text.
    /// </summary>
    public const string SHOPIFY_CHECKING_STORE = "SHOPIFY_CHECKING_STORE";
    public const string SHOPIFY_STORE_NOT_FOUND = "SHOPIFY_STORE_NOT_FOUND";
    public const string SHOPIFY_STORE_CHECK_FAILED = "SHOPIFY_STORE_CHECK_FAILED";
    public const string SHOPIFY_DEVICE_CODE = "SHOPIFY_DEVICE_CODE";
    public const string SHOPIFY_DEVICE_CODE_LOADING = "SHOPIFY_DEVICE_CODE_LOADING";
    public const string SHOPIFY_CLICK_CODE_TO_COPY = "SHOPIFY_CLICK_CODE_TO_COPY";
    /// <summary>
    /// SHOPIFY_CLEAR_PAIRINGS and SHOPIFY_RESET are two separate actions, each with its own
    /// confirmation title and body keys.
    /// </summary>
    public const string SHOPIFY_CLEAR_PAIRINGS = "SHOPIFY_CLEAR_PAIRINGS";
    public const string SHOPIFY_CLEAR_PAIRINGS_CONFIRM_TITLE = "SHOPIFY_CLEAR_PAIRINGS_CONFIRM_TITLE";
    public const string SHOPIFY_CLEAR_PAIRINGS_CONFIRM_BODY = "SHOPIFY_CLEAR_PAIRINGS_CONFIRM_BODY";
    public const string SHOPIFY_RESET = "SHOPIFY_RESET";
    public const string SHOPIFY_RESET_CONFIRM_TITLE = "SHOPIFY_RESET_CONFIRM_TITLE";
    public const string SHOPIFY_RESET_CONFIRM_BODY = "SHOPIFY_RESET_CONFIRM_BODY";
    /// <summary>
    /// These two keys label the two choices for the reset confirmation. Swapping their values would
    /// swap the meaning of the buttons in every language.
    /// </summary>
    public const string SHOPIFY_RESET_KEEP_OPERATOR = "SHOPIFY_RESET_KEEP_OPERATOR";
    public const string SHOPIFY_RESET_CLEAR_OPERATOR = "SHOPIFY_RESET_CLEAR_OPERATOR";
    public const string SHOPIFY_DANGER_ZONE = "SHOPIFY_DANGER_ZONE";
    /// <summary>
    /// STORE_URL has no SHOPIFY_ prefix, so a prefix search for that group misses it.
    /// </summary>
    public const string STORE_URL = "STORE_URL";
    public const string SHOPIFY_STATUS_ONLINE = "SHOPIFY_STATUS_ONLINE";
    public const string SHOPIFY_STATUS_OFFLINE = "SHOPIFY_STATUS_OFFLINE";
    public const string SHOPIFY_STATUS_NOT_CONFIGURED = "SHOPIFY_STATUS_NOT_CONFIGURED";

    // Shopify operator credentials and pairing-approval copy.
    public const string SHOPIFY_NOT_CONNECTED = "SHOPIFY_NOT_CONNECTED";
    /// <summary>
    /// SHOPIFY_OPERATOR_SAVE and SHOPIFY_OPERATOR_SAVED differ by one letter but are the action and
    /// the result, each a separate key.
    /// </summary>
    public const string SHOPIFY_OPERATOR_SECTION = "SHOPIFY_OPERATOR_SECTION";
    public const string SHOPIFY_OPERATOR_HINT = "SHOPIFY_OPERATOR_HINT";
    public const string SHOPIFY_OPERATOR_ID = "SHOPIFY_OPERATOR_ID";
    public const string SHOPIFY_OPERATOR_PASSWORD = "SHOPIFY_OPERATOR_PASSWORD";
    public const string SHOPIFY_OPERATOR_SAVE = "SHOPIFY_OPERATOR_SAVE";
    public const string SHOPIFY_OPERATOR_SAVED = "SHOPIFY_OPERATOR_SAVED";
    public const string SHOPIFY_OPERATOR_EDIT = "SHOPIFY_OPERATOR_EDIT";
    public const string SHOPIFY_DEVICE_CODE_HINT = "SHOPIFY_DEVICE_CODE_HINT";
    public const string SHOPIFY_PAIR_CONSENT_TITLE = "SHOPIFY_PAIR_CONSENT_TITLE";
    public const string SHOPIFY_PAIR_CONSENT_BODY = "SHOPIFY_PAIR_CONSENT_BODY";
    /// <summary>
    /// SHOPIFY_APPROVE, SHOPIFY_DENY, SHOPIFY_IGNORE, SHOPIFY_BLOCK and SHOPIFY_UNBLOCK are five
    /// separate action labels. Swapping any two at a call site compiles but shows the wrong action.
    /// </summary>
    public const string SHOPIFY_APPROVE = "SHOPIFY_APPROVE";
    public const string SHOPIFY_DENY = "SHOPIFY_DENY";
    public const string SHOPIFY_IGNORE = "SHOPIFY_IGNORE";
    public const string SHOPIFY_BLOCK = "SHOPIFY_BLOCK";
    public const string SHOPIFY_UNBLOCK = "SHOPIFY_UNBLOCK";
    /// <summary>
    /// This generic confirm label is distinct from CONFIRM_REPORT_X and CONFIRM_REPORT_Z, which are
    /// full prompts with their own keys.
    /// </summary>
    public const string CONFIRM = "CONFIRM";
}
