/*
 * Names the entries kept in the secure key/value store: settings, chosen devices, gateway and
 * cloud credentials, license state and VAT data. Names ending in KEY_SUFFIX hold fragments that
 * begin with an underscore and are meant to be appended to other text. The string values are what
 * gets persisted, so renaming one leaves earlier entries unreachable, and a read through the
 * storage backend then returns null instead of the old value.
 */
namespace MineLia.System.Constants
{
    /// <summary>
    /// Provides secure storage key constants used for storing sensitive data in platform-specific secure storage.
    /// </summary>
    public static class SecureStorageKeys
    {
        /// <summary>
        /// The store address and access token are kept under whole keys, apart from the suffixed
        /// gateway credentials below.
        /// </summary>
        public const string SHOPIFY_STORE_URL_KEY = "shopify_store_url";

        public const string SHOPIFY_ACCESS_TOKEN_KEY = "shopify_access_token";

        public const string SHOPIFY_GATEWAY_SUBDOMAIN_KEY = "shopify_gateway_subdomain";

        public const string SHOPIFY_GATEWAY_DEVICE_ID_KEY = "shopify_gateway_device_id";

        public const string SHOPIFY_GATEWAY_DEVICE_SECRET_KEY = "shopify_gateway_device_secret";

        public const string SHOPIFY_GW_REGISTRATION_ID_KEY_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_ID";

        // Shopify store inbound credential. Separate from the register bootstrap registrationId
        // above so guessing the Shopify secret cannot authenticate as a register.
        public const string SHOPIFY_GW_SECRET_KEY_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_SECRET";

        // Operator identity delivered with the store pairing response. Wire-addressable only
        // (sent to the server as authenticated operatorHeader in CompleteCommand); distinct from
        // the OPERATOR_ID application setting.
        public const string SHOPIFY_GW_OPERATOR_ID_KEY_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_OPERATOR_ID";

        public const string SHOPIFY_GW_OPERATOR_PASSWORD_KEY_SUFFIX = "_SECRET_KEY_FOR_SHOPIFY_GW_OPERATOR_PASSWORD";

        /// <summary>
        /// Legacy standalone-gateway credential keys.
        /// </summary>
        public const string LEGACY_SHOPIFY_RELAY_SUBDOMAIN_KEY = "shopify_relay_subdomain";

        /// <summary>
        /// These legacy names exist so entries written under the old standalone-gateway keys can
        /// still be addressed, so their values must stay as they are.
        /// </summary>
        public const string LEGACY_SHOPIFY_RELAY_DEVICE_ID_KEY = "shopify_relay_device_id";

        public const string LEGACY_SHOPIFY_RELAY_DEVICE_SECRET_KEY = "shopify_relay_device_secret";

        /// <summary>
        /// Each transport has its own keys, alongside the key for the chosen connectivity method.
        /// </summary>
        public const string BLUETOOTH_DEVICE_ADDRESS_KEY = "bluetooth_device_address";

        public const string SERIAL_DEVICE_PORT_NAME_KEY = "serial_device_port_name";

        /// <summary>
        /// Unlike the other whole keys, this one ends in an underscore, which leaves it open to be
        /// extended. Baud rates are looked up per port name through the serial storage service.
        /// </summary>
        public const string SERIAL_DEVICE_BAUD_RATE_KEY = "serial_device_baud_rate_";

        public const string LAN_DEVICE_IP_KEY = "lan_device_ip";

        /// <summary>
        /// The backend stores strings only, so the port number is kept as text.
        /// </summary>
        public const string LAN_DEVICE_PORT_KEY = "lan_device_port";

        public const string CONNECTIVITY_METHOD_KEY = "connectivity_method";

        public const string WINDOWS_FILE_PRINTING_PATH_KEY = "windows_file_printing_path";

        public const string LANGUAGE_KEY = "language";

        /// <summary>
        /// Each token and its UTC expiry time are stored as two separate entries.
        /// </summary>
        public const string CLOUD_TOKEN_TYPE_KEY_SUFFIX = "_SECRET_KEY_FOR_TOKEN_TYPE";

        public const string CLOUD_ACCESS_TOKEN_KEY_SUFFIX = "_SECRET_KEY_FOR_TOKEN";

        public const string CLOUD_ACCESS_TOKEN_EXPIRES_AT_UTC_KEY_SUFFIX = "_SECRET_KEY_FOR_TOKEN_EXPIRES_AT_UTC";

        public const string CLOUD_REFRESH_TOKEN_KEY_SUFFIX = "_SECRET_KEY_FOR_REFRESH_TOKEN";

        public const string CLOUD_REFRESH_TOKEN_EXPIRES_AT_UTC_KEY_SUFFIX =
            "_SECRET_KEY_FOR_REFRESH_TOKEN_EXPIRES_AT_UTC";

        public const string CLOUD_REGISTER_ID_KEY_SUFFIX = "_SECRET_KEY_FOR_REGISTER_ID";

        public const string CLOUD_TENANT_ID_KEY_SUFFIX = "_SECRET_KEY_FOR_TENANT_ID";

        public const string CLOUD_LOCATION_ID_KEY_SUFFIX = "_SECRET_KEY_FOR_LOCATION_ID";

        /// <summary>
        /// License state is spread over five entries, so clearing it means removing each of them.
        /// </summary>
        public const string LICENSE_IS_LICENSED_KEY_SUFFIX = "_SECRET_KEY_FOR_LICENSE_IS_LICENSED";

        public const string LICENSE_IS_PENDING_KEY_SUFFIX = "_SECRET_KEY_FOR_LICENSE_IS_PENDING";

        public const string LICENSE_TYPE_KEY_SUFFIX = "_SECRET_KEY_FOR_LICENSE_TYPE";

        public const string LICENSE_EXPIRES_AT_UTC_KEY_SUFFIX = "_SECRET_KEY_FOR_LICENSE_EXPIRES_AT_UTC";

        public const string LICENSE_LAST_CHECKED_UTC_KEY_SUFFIX = "_SECRET_KEY_FOR_LICENSE_LAST_CHECKED_UTC";

        public const string VAT_RATES_KEY_SUFFIX = "_SECRET_KEY_FOR_VAT_RATES";

        /// <summary>
        /// Declared rates use a whole key with no leading underscore, while the device VAT rates
        /// above use a suffix.
        /// </summary>
        public const string DECLARED_VAT_RATES_KEY = "SECRET_KEY_FOR_DECLARED_VAT_RATES";
    }
}
