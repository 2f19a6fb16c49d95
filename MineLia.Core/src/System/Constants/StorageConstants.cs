namespace MineLia.System.Constants
{
    /// <summary>
    /// Provides storage path constants used for file system operations.
    /// </summary>
    public static class StorageConstants
    {
        /// <summary>
        /// Relative directory names; changing them moves where existing files are looked up.
        /// </summary>
        public const string CERTIFICATES_PATH = "certificates";

        public const string STORED_DEVICES_PATH = "stored_devices";
    }
}
