namespace MineLia.System.Constants
{
    /// <summary>
    /// Provides address constants used throughout the application.
    /// </summary>
    public static class Addresses
    {
        /// <summary>
        /// The secure API domain for cloud operations (WSS, Cloud Pairing). Kept here rather
        /// than hardcoded in each call site, following how <see cref="WEBSITE_URL"/> and
        /// <see cref="API_DOCUMENTATION_URL"/> are already centralized.
        /// </summary>
        public const string SECURE_API_DOMAIN = "localhost.vendor-api.example";

        /// <summary>
        /// The official website URL.
        /// </summary>
        public const string WEBSITE_URL = "https://vendor-site.example/";

        /// <summary>
        /// The API documentation URL.
        /// </summary>
        public const string API_DOCUMENTATION_URL = "https://vendor-site.example/api-docs";

        /// <summary>
        /// Custom URL scheme that routes out-of-band pairing responses to the gateway client.
        /// Registered by the platform host (e.g. the desktop Avalonia app).
        /// Format: <c>{Scheme}://{StoreId}/{Payload}</c> where Payload is
        /// <c>{OperatorId}:{OperatorPassword}:{DeviceId}:{DeviceSecret}</c> base64url-encoded.
        /// </summary>
        public const string PAIRING_DEEP_LINK_SCHEME = "minelia";
    }
}
