namespace MineLia.System.Constants.i18n;

/// <summary>
/// Constant i18n message keys used throughout the application.
/// </summary>
public static class ConstantMessagesKeys
{
    #region Device

    /// <summary>
    /// Message shown when a request is null.
    /// </summary>
    public const string REQUEST_IS_NULL = "REQUEST_IS_NULL";

    /// <summary>
    /// Message shown when an operation is attempted while the device is not connected.
    /// </summary>
    public const string DEVICE_NOT_CONNECTED = "DEVICE_NOT_CONNECTED";

    /// <summary>
    /// Message shown when the device does not respond in time.
    /// </summary>
    public const string DEVICE_RESPONSE_TIMEOUT = "DEVICE_RESPONSE_TIMEOUT";

    /// <summary>
    /// Message shown when Bluetooth permission is required on the host OS.
    /// </summary>
    public const string BLUETOOTH_PERMISSION_REQUIRED_MESSAGE = "BLUETOOTH_PERMISSION_REQUIRED_MESSAGE";

    /// <summary>
    /// Message shown when loading available devices fails.
    /// </summary>
    public const string ERROR_LOADING_DEVICES_MESSAGE = "ERROR_LOADING_DEVICES_MESSAGE";

    /// <summary>
    /// Message shown when a device operation is attempted without a selected device.
    /// </summary>
    public const string PLEASE_SELECT_BLUETOOTH_DEVICE_FIRST = "PLEASE_SELECT_BLUETOOTH_DEVICE_FIRST";

    /// <summary>
    /// Message shown when the app responds but the Bluetooth device did not answer the test request.
    /// This suggests a firmware/service issue on the device rather than a connection issue from the app.
    /// </summary>
    public const string DEVICE_DID_NOT_RESPOND_TO_TEST = "DEVICE_DID_NOT_RESPOND_TO_TEST";

    /// <summary>
    /// Message displayed when recovery was applied during the Bluetooth connection attempt.
    /// </summary>
    public const string RECOVERY_APPLIED_DURING_CONNECTION = "RECOVERY_APPLIED_DURING_CONNECTION";

    /// <summary>
    /// Message shown when a device connection attempt fails after the recovery step.
    /// </summary>
    public const string DEVICE_TEST_FAILED = "DEVICE_TEST_FAILED";

    /// <summary>
    /// Message shown when connecting a device fails for any other reason.
    /// </summary>
    public const string FAILED_TO_CONNECT = "FAILED_TO_CONNECT";

    /// <summary>
    /// Detailed troubleshooting message shown when device connection fails.
    /// </summary>
    public const string CONNECTION_FAILED_DEVICE_TROUBLESHOOTING = "CONNECTION_FAILED_DEVICE_TROUBLESHOOTING";

    /// <summary>
    /// Serial communication error while using a device.
    /// </summary>
    public const string SERIAL_ERROR = "SERIAL_ERROR";

    /// <summary>
    /// Message shown after a device is disconnected successfully.
    /// </summary>
    public const string DEVICE_DISCONNECTED_SUCCESSFULLY = "DEVICE_DISCONNECTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a device is missing/physically disconnected.
    /// </summary>
    public const string DEVICE_DISCONNECTED_PHYSICALLY = "DEVICE_DISCONNECTED_PHYSICALLY";

    /// <summary>
    /// Message shown when disconnecting a device fails.
    /// </summary>
    public const string FAILED_TO_DISCONNECT = "FAILED_TO_DISCONNECT";

    /// <summary>
    /// Message shown when an operation requiring a connected/selected serial device runs without one.
    /// </summary>
    public const string PLEASE_SELECT_SERIAL_DEVICE_FIRST = "PLEASE_SELECT_SERIAL_DEVICE_FIRST";

    /// <summary>
    /// Message shown when file-based printing is attempted on an OS other than Windows.
    /// </summary>
    public const string WINDOWS_FILE_PRINTING_ONLY_AVAILABLE_ON_WINDOWS = "WINDOWS_FILE_PRINTING_ONLY_AVAILABLE_ON_WINDOWS";

    #endregion

    #region settings

    /// <summary>
    /// Confirmation message shown before changing language, reminding that the app needs to be restarted.
    /// </summary>
    public const string LANGUAGE_CHANGE_RESTART_CONFIRMATION = "LANGUAGE_CHANGE_RESTART_CONFIRMATION";

    #endregion

    #region DevicesViewModel

    /// <summary>
    /// Key for the validation message raised when a pairing code is required but none was entered.
    /// Like every key in this class, the value equals the constant's name, so a translation entry
    /// is found by this exact text.
    /// </summary>
    public const string PAIRING_CODE_IS_REQUIRED = "PAIRING_CODE_IS_REQUIRED";
    /// <summary>
    /// Key for the message shown when a device has no name to display. Being a const, its value is
    /// copied into each calling assembly at build time, so renaming the value also requires
    /// rebuilding those callers and adding a matching translation entry.
    /// </summary>
    public const string DEVICE_NAME_NOT_AVAILABLE = "DEVICE_NAME_NOT_AVAILABLE";
    
    #endregion
    
    #region OtherSettingsViewModel

    /// <summary>
    /// Confirmation message shown before clearing all app data.
    /// </summary>
    public const string CLEAR_ALL_APP_DATA_CONFIRMATION = "CLEAR_ALL_APP_DATA_CONFIRMATION";

    /// <summary>
    /// Message shown when all app data was cleared successfully.
    /// </summary>
    public const string ALL_APP_DATA_CLEARED_SUCCESSFULLY = "ALL_APP_DATA_CLEARED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when clearing app data fails.
    /// </summary>
    public const string FAILED_TO_CLEAR_APP_DATA = "FAILED_TO_CLEAR_APP_DATA";

    /// <summary>
    /// Message shown when the MineLia website cannot be opened.
    /// </summary>
    public const string COULD_NOT_OPEN_WEBSITE = "COULD_NOT_OPEN_WEBSITE";

    /// <summary>
    /// Message shown when the MineLia API documentation cannot be opened.
    /// </summary>
    public const string COULD_NOT_OPEN_API_DOCUMENTATION = "COULD_NOT_OPEN_API_DOCUMENTATION";

    #endregion

    #region CashRegisterViewModel

    /// <summary>
    /// Confirmation message shown when the user presses Print X.
    /// </summary>
    public const string ARE_YOU_SURE_PRINT_REPORT_X = "ARE_YOU_SURE_PRINT_REPORT_X";

    /// <summary>
    /// Message shown when the X report is printed successfully.
    /// </summary>
    public const string REPORT_X_PRINTED_SUCCESSFULLY = "REPORT_X_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when printing X report fails.
    /// </summary>
    public const string ERROR_PRINTING_REPORT_X = "ERROR_PRINTING_REPORT_X";

    /// <summary>
    /// Confirmation message shown when the user presses Print Z.
    /// </summary>
    public const string ARE_YOU_SURE_PRINT_REPORT_Z = "ARE_YOU_SURE_PRINT_REPORT_Z";

    /// <summary>
    /// Message shown when the Z report is printed successfully.
    /// </summary>
    public const string REPORT_Z_PRINTED_SUCCESSFULLY = "REPORT_Z_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when printing Z report fails.
    /// </summary>
    public const string ERROR_PRINTING_REPORT_Z = "ERROR_PRINTING_REPORT_Z";

    /// <summary>
    /// Message shown when adding cash (button feedback while functionality is not implemented yet).
    /// </summary>
    public const string ADD_CASH_WILL_BE_IMPLEMENTED_SOON = "ADD_CASH_WILL_BE_IMPLEMENTED_SOON";

    /// <summary>
    /// Message shown when removing cash (button feedback while functionality is not implemented yet).
    /// </summary>
    public const string REMOVE_CASH_WILL_BE_IMPLEMENTED_SOON = "REMOVE_CASH_WILL_BE_IMPLEMENTED_SOON";
    
    #endregion

    #region IpAddressService

    /// <summary>
    /// Message shown when no valid local IPv4 address can be determined.
    /// </summary>
    public const string UNABLE_TO_DETERMINE_IP_ADDRESS = "UNABLE_TO_DETERMINE_IP_ADDRESS";

    #endregion

    #region ApiEndpointsViewModel

    /// <summary>
    /// Message shown when text is copied to the clipboard.
    /// </summary>
    public const string COPIED_TO_CLIPBOARD = "COPIED_TO_CLIPBOARD";

    /// <summary>
    /// Message shown when copying text to the clipboard fails.
    /// </summary>
    public const string FAILED_TO_COPY = "FAILED_TO_COPY";

    #endregion

    #region FilePrintingSettingsViewModel

    /// <summary>
    /// Message shown when folder picker is used on an OS without Windows.
    /// </summary>
    public const string FOLDER_PICKER_ONLY_SUPPORTED_ON_WINDOWS = "FOLDER_PICKER_ONLY_SUPPORTED_ON_WINDOWS";

    /// <summary>
    /// Message shown when the OS folder picker fails to run.
    /// </summary>
    public const string FAILED_TO_BROWSE_FOR_PATH = "FAILED_TO_BROWSE_FOR_PATH";

    /// <summary>
    /// Message shown when the spool path is saved successfully to settings.
    /// </summary>
    public const string FILE_PRINTING_PATH_SAVED_SUCCESSFULLY = "FILE_PRINTING_PATH_SAVED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when saving the spool path fails.
    /// </summary>
    public const string FAILED_TO_SAVE_FILE_PATH = "FAILED_TO_SAVE_FILE_PATH";

    #endregion

    #region SerialConnectionCoreService

    /// <summary>
    /// Message shown when a non-fiscal receipt is opened successfully.
    /// </summary>
    public const string NON_FISCAL_RECEIPT_OPENED_SUCCESSFULLY = "NON_FISCAL_RECEIPT_OPENED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a non-fiscal text line is printed successfully.
    /// </summary>
    public const string NON_FISCAL_TEXT_PRINTED_SUCCESSFULLY = "NON_FISCAL_TEXT_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a non-fiscal receipt is closed successfully.
    /// </summary>
    public const string NON_FISCAL_RECEIPT_CLOSED_SUCCESSFULLY = "NON_FISCAL_RECEIPT_CLOSED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a non-fiscal receipt is cancelled successfully.
    /// </summary>
    public const string NON_FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY = "NON_FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a fiscal receipt is opened successfully.
    /// </summary>
    public const string FISCAL_RECEIPT_OPENED_SUCCESSFULLY = "FISCAL_RECEIPT_OPENED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a fiscal text line is printed successfully.
    /// </summary>
    public const string FISCAL_TEXT_PRINTED_SUCCESSFULLY = "FISCAL_TEXT_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a sale is registered successfully.
    /// </summary>
    public const string SALE_REGISTERED_SUCCESSFULLY = "SALE_REGISTERED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a subtotal is registered successfully.
    /// </summary>
    public const string SUBTOTAL_REGISTERED_SUCCESSFULLY = "SUBTOTAL_REGISTERED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a payment is registered successfully.
    /// </summary>
    public const string PAYMENT_REGISTERED_SUCCESSFULLY = "PAYMENT_REGISTERED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a fiscal receipt is closed successfully.
    /// </summary>
    public const string FISCAL_RECEIPT_CLOSED_SUCCESSFULLY = "FISCAL_RECEIPT_CLOSED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a fiscal receipt is cancelled successfully.
    /// </summary>
    public const string FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY = "FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a barcode is printed successfully.
    /// </summary>
    public const string BAR_CODE_PRINTED_SUCCESSFULLY = "BAR_CODE_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a non-fiscal receipt (text+barcode) is printed successfully.
    /// </summary>
    public const string NON_FISCAL_RECEIPT_PRINTED_SUCCESSFULLY = "NON_FISCAL_RECEIPT_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a receipt finishes printing successfully.
    /// </summary>
    public const string RECEIPT_PRINTED_SUCCESSFULLY = "RECEIPT_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when Z report is printed successfully via service call.
    /// </summary>
    public const string REPORT_Z_PRINTED_SUCCESSFULLY_SERVICE = "REPORT_Z_PRINTED_SUCCESSFULLY_SERVICE";

    /// <summary>
    /// Message shown when X report is printed successfully via service call.
    /// </summary>
    public const string REPORT_X_PRINTED_SUCCESSFULLY_SERVICE = "REPORT_X_PRINTED_SUCCESSFULLY_SERVICE";

    /// <summary>
    /// Message shown when VAT rates are read successfully.
    /// </summary>
    public const string VAT_RATES_READ_SUCCESSFULLY = "VAT_RATES_READ_SUCCESSFULLY";

    /// <summary>
    /// Message shown when the register returned VAT rates cannot be mapped to the configured groups.
    /// </summary>
    public const string CASH_REGISTER_VAT_RATES_INVALID = "CASH_REGISTER_VAT_RATES_INVALID";

    /// <summary>
    /// Message shown when the register did not return all VAT rates.
    /// </summary>
    public const string CASH_REGISTER_VAT_RATES_NOT_CONFIGURED = "CASH_REGISTER_VAT_RATES_NOT_CONFIGURED";

    /// <summary>
    /// Message shown when a specific VAT group was refused by the selected register.
    /// </summary>
    public const string CASH_REGISTER_VAT_GROUP_NOT_ALLOWED = "CASH_REGISTER_VAT_GROUP_NOT_ALLOWED";

    /// <summary>
    /// Message shown when VAT rates are programmed successfully.
    /// </summary>
    public const string VAT_RATES_PROGRAMMED_SUCCESSFULLY = "VAT_RATES_PROGRAMMED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when the register has ACK-ed one or more VAT rates but has not confirmed this run yet.
    /// </summary>
    public const string VAT_RATES_PROGRAMMING_SENT = "VAT_RATES_PROGRAMMING_SENT";

    /// <summary>
    /// Message shown when the selected device firmware refuses direct VAT-rate programming.
    /// </summary>
    public const string VAT_RATES_PROGRAMMING_REFUSED = "VAT_RATES_PROGRAMMING_REFUSED";

    /// <summary>
    /// Message shown when the selected VAT group cannot be programmed by MineLia.
    /// </summary>
    public const string VAT_RATES_GROUP_NOT_PROGRAMMABLE = "VAT_RATES_GROUP_NOT_PROGRAMMABLE";

    /// <summary>
    /// Message shown when a configured VAT rate is outside the assigned register's supported range.
    /// </summary>
    public const string VAT_RATES_RATE_OUT_OF_RANGE = "VAT_RATES_RATE_OUT_OF_RANGE";

    /// <summary>
    /// Message shown when no VAT group is enabled for VAT-rate programming.
    /// </summary>
    public const string VAT_RATES_NO_ENABLED_GROUP = "VAT_RATES_NO_ENABLED_GROUP";

    /// <summary>
    /// Message shown when Tremol VAT-rate programming is missing the fiscal settings password.
    /// </summary>
    public const string VAT_RATES_TREMOL_PASSWORD_REQUIRED = "VAT_RATES_TREMOL_PASSWORD_REQUIRED";

    /// <summary>
    /// Message shown when the assigned register does not support the VAT-rate decimal point setting.
    /// </summary>
    public const string VAT_RATES_DECIMAL_POINT_INVALID = "VAT_RATES_DECIMAL_POINT_INVALID";

    /// <summary>
    /// Message shown when invoice data is entered and printed successfully.
    /// </summary>
    public const string INVOICE_DATA_ENTERED_AND_PRINTED_SUCCESSFULLY = "INVOICE_DATA_ENTERED_AND_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a separating line is printed successfully.
    /// </summary>
    public const string SEPARATING_LINE_PRINTED_SUCCESSFULLY = "SEPARATING_LINE_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when the customer display is cleared successfully.
    /// </summary>
    public const string DISPLAY_CLEARED_SUCCESSFULLY = "DISPLAY_CLEARED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when line one of the customer display is printed successfully.
    /// </summary>
    public const string DISPLAY_LINE_ONE_PRINTED_SUCCESSFULLY = "DISPLAY_LINE_ONE_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when line two of the customer display is printed successfully.
    /// </summary>
    public const string DISPLAY_LINE_TWO_PRINTED_SUCCESSFULLY = "DISPLAY_LINE_TWO_PRINTED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when the serial communication service has not been started or is not active.
    /// </summary>
    public const string SERIAL_COMMUNICATION_SERVICE_NOT_STARTED = "SERIAL_COMMUNICATION_SERVICE_NOT_STARTED";

    #endregion

    #region SocketService

    /// <summary>
    /// Message shown when no valid local IPv4 address is found for SignalR actions.
    /// </summary>
    public const string NO_LOCAL_IP_ADDRESS_FOUND = "NO_LOCAL_IP_ADDRESS_FOUND";

    #endregion

    #region EmbedIOAuthenticationWebApiModule

    /// <summary>
    /// Message shown when the Shopify session token is missing.
    /// </summary>
    public const string SHOPIFY_SESSION_TOKEN_MISSING = "SHOPIFY_SESSION_TOKEN_MISSING";

    /// <summary>
    /// Message shown when Shopify credentials are invalid.
    /// </summary>
    public const string SHOPIFY_CREDENTIALS_INVALID = "SHOPIFY_CREDENTIALS_INVALID";

    #endregion

    #region EmbedIOPosWebApiModule

    /// <summary>
    /// Message shown when the request contains no valid items for the receipt.
    /// </summary>
    public const string LEGACY_RECEIPT_EMPTY_REQUEST = "LEGACY_RECEIPT_EMPTY_REQUEST";

    /// <summary>
    /// Message shown when the request contains an invalid tax code.
    /// </summary>
    public const string INVALID_TAX_CODE = "INVALID_TAX_CODE";

    /// <summary>
    /// Message shown when a command type string does not resolve to a known pattern.
    /// </summary>
    public const string INVALID_COMMAND_FORMAT = "INVALID_COMMAND_FORMAT";

    /// <summary>
    /// Message shown when a command type string is not recognized.
    /// </summary>
    public const string UNKNOWN_COMMAND = "UNKNOWN_COMMAND";

    /// <summary>
    /// Message shown when a barcode type string does not resolve to a known code.
    /// </summary>
    public const string INVALID_BARCODE_TYPE = "INVALID_BARCODE_TYPE";

    /// <summary>
    /// Message shown when a separating line type string is not recognized.
    /// </summary>
    public const string INVALID_SEPARATING_LINE_TYPE = "INVALID_SEPARATING_LINE_TYPE";

    /// <summary>
    /// Message shown when a receipt item type string does not resolve to a known type.
    /// </summary>
    public const string UNKNOWN_RECEIPT_ITEM_TYPE = "UNKNOWN_RECEIPT_ITEM_TYPE";

    /// <summary>
    /// Message shown when a non-fiscal receipt item type string is not recognized.
    /// </summary>
    public const string UNKNOWN_RECEIPT_ITEM_TYPE_FOR_NON_FISCAL_RECEIPT = "UNKNOWN_RECEIPT_ITEM_TYPE_FOR_NON_FISCAL_RECEIPT";

    /// <summary>
    /// Message shown when there is no previous item to apply a discount to.
    /// </summary>
    public const string C_NO_PREVIOUS_ITEM_TO_APPLY_DISCOUNT = "C_NO_PREVIOUS_ITEM_TO_APPLY_DISCOUNT";

    /// <summary>
    /// Message shown when a receipt request has no items.
    /// </summary>
    public const string NO_ITEMS_IN_RECEIPT = "NO_ITEMS_IN_RECEIPT";

    /// <summary>
    /// Message shown when the last receipt item is neither a sale nor a subtotal.
    /// </summary>
    public const string LAST_ITEM_MUST_BE_SALE_OR_SUBTOTAL = "LAST_ITEM_MUST_BE_SALE_OR_SUBTOTAL";

    /// <summary>
    /// Message shown when the last receipt item must be a sale with a positive price.
    /// </summary>
    public const string LAST_ITEM_MUST_BE_SALE_WITH_POSITIVE_PRICE = "LAST_ITEM_MUST_BE_SALE_WITH_POSITIVE_PRICE";

    /// <summary>
    /// Message shown when a legacy receipt fails mid-print.
    /// </summary>
    public const string RECEIPT_PRINTING_ERROR = "RECEIPT_PRINTING_ERROR";

    /// <summary>
    /// Message shown when a legacy receipt fails and cancellation succeeds.
    /// </summary>
    public const string RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY = "RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY";

    /// <summary>
    /// Message shown when a legacy receipt fails and cancellation also fails.
    /// </summary>
    public const string RECEIPT_PRINTING_ERROR_CANCELLING_RECEIPT_ERROR = "RECEIPT_PRINTING_ERROR_CANCELLING_RECEIPT_ERROR";

    #endregion

    #region CommandProcessorService

    /// <summary>
    /// Message shown when a device command is received but no connected device is available.
    /// </summary>
    public const string DEVICE_COMMAND_RECEIVED_BUT_NO_CONNECTED_DEVICE = "DEVICE_COMMAND_RECEIVED_BUT_NO_CONNECTED_DEVICE";

    /// <summary>
    /// Message shown when the request to process a receipt is null or empty.
    /// </summary>
    public const string REQUEST_IS_NULL_OR_EMPTY = "REQUEST_IS_NULL_OR_EMPTY";

    /// <summary>
    /// Message shown when an invalid ordering request is provided.
    /// </summary>
    public const string ERR_INVALID_REQUEST = "ERR_INVALID_REQUEST";

    /// <summary>
    /// Message shown when there is a communication error with the cloud API.
    /// </summary>
    public const string ERR_CONNECTION = "ERR_CONNECTION";

    /// <summary>
    /// Message shown when an internal server error occurs while communicating with the cloud API.
    /// </summary>
    public const string ERR_INTERNAL = "ERR_INTERNAL";

    /// <summary>
    /// Message shown when the order is not found in the cloud API.
    /// </summary>
    public const string ORDER_NOT_FOUND = "ORDER_NOT_FOUND";

    /// <summary>
    /// Message shown when an unexpected error occurs while processing the request.
    /// </summary>
    public const string UNEXPECTED_ERROR = "UNEXPECTED_ERROR";

    /// <summary>
    /// Message shown when the license is required or not found.
    /// </summary>
    public const string LICENSE_REQUIRED = "LICENSE_REQUIRED";

    /// <summary>
    /// Message shown when an active commerce license is required or not found.
    /// </summary>
    public const string COMMERCE_LICENSE_REQUIRED = "COMMERCE_LICENSE_REQUIRED";

    /// <summary>
    /// Message shown when device authorization is required.
    /// </summary>
    public const string DEVICE_AUTHORIZATION_REQUIRED = "DEVICE_AUTHORIZATION_REQUIRED";

    #endregion

    #region FinancialDeviceResponseParserService
    /// <summary>
    /// Message shown when a device response cannot be parsed.
    /// </summary>
    public const string FAILED_TO_PARSE_DEVICE_RESPONSE = "FAILED_TO_PARSE_DEVICE_RESPONSE";
    #endregion

    #region CloudApiCallHandler
    /// <summary>
    /// Error message shown when the certificate archive TAR entry cannot be extracted.
    /// </summary>
    public const string CERTIFICATE_ARCHIVE_TAR_EXTRACTION_FAILED = "CERTIFICATE_ARCHIVE_TAR_EXTRACTION_FAILED";
    #endregion

    #region FileResponseMessageReceiverService
    /// <summary>
    /// Message shown when the file path template is missing.
    /// </summary>
    public const string FILE_PATH_CANNOT_BE_EMPTY = "FILE_PATH_CANNOT_BE_EMPTY";

    /// <summary>
    /// Message shown when the file path contains invalid character format.
    /// </summary>
    public const string INVALID_FILE_PATH_FORMAT = "INVALID_FILE_PATH_FORMAT";
    #endregion

    #region FinancialDeviceResponseParserService
    /// <summary>
    /// Message shown when ERROR R-PAY will be empty because there is not enough cash in the box.
    /// </summary>
    public const string ERR_R_PAY_NO_CASH_MESSAGE = "ERR_R_PAY_NO_CASH_MESSAGE";

    /// <summary>
    /// Message shown when ERROR RAPORT_Z.
    /// </summary>
    public const string ERR_RAPORT_Z_MESSAGE = "ERR_RAPORT_Z_MESSAGE";

    /// <summary>
    /// Message shown when an unknown error code is returned.
    /// </summary>
    public const string UNKNOWN_ERROR_CODE = "UNKNOWN_ERROR_CODE";

    /// <summary>
    /// Message for [ERROR M=CLOUD_NOT_ACCESSIBLE].
    /// </summary>
    public const string CLOUD_NOT_ACCESSIBLE = "CLOUD_NOT_ACCESSIBLE";

    /// <summary>
    /// Message shown when the error description cannot be retrieved.
    /// </summary>
    public const string COULD_NOT_GET_ERROR_DESCRIPTION = "COULD_NOT_GET_ERROR_DESCRIPTION";
    #endregion

    #region FinancialDeviceService

    /// <summary>
    /// Message shown when the selected device firmware does not support a Free Sale operation.
    /// </summary>
    public const string DAISY_DOES_NOT_SUPPORT_FREE_SALE = "DAISY_DOES_NOT_SUPPORT_THIS_OPERATION";

    /// <summary>
    /// Message shown when the selected device does not support printing a copy of the last fiscal receipt.
    /// </summary>
    public const string DAISY_DOES_NOT_SUPPORT_COPY_OF_LAST_FISCAL_RECEIPT = "DAISY_DOES_NOT_SUPPORT_COPY_OF_LAST_FISCAL_RECEIPT";

    /// <summary>
    /// Message shown when the selected device firmware does not support cash in/out commands.
    /// </summary>
    public const string DAISY_DOES_NOT_SUPPORT_CASH_IN_OUT = "DAISY_DOES_NOT_SUPPORT_CASH_IN_OUT";

    /// <summary>
    /// Message shown when the selected device firmware does not support opening the drawer.
    /// </summary>
    public const string DAISY_DOES_NOT_SUPPORT_OPEN_DRAWER = "DAISY_DOES_NOT_SUPPORT_OPEN_DRAWER";

    /// <summary>
    /// Message shown when the selected device firmware does not support Z report lookup by fiscal-memory ID.
    /// </summary>
    public const string DAISY_DOES_NOT_SUPPORT_GET_Z_REPORT_FROM_FISCAL_MEMORY_BY_ID = "DAISY_DOES_NOT_SUPPORT_GET_Z_REPORT_FROM_FISCAL_MEMORY_BY_ID";

    #endregion
}
