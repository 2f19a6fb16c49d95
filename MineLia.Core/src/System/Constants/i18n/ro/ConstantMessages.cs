/*
 * Maps fixed uppercase message keys to Romanian user-facing texts for device connection, fiscal
 * and non-fiscal receipt printing, X and Z reports, VAT programming, Shopify access, licensing and
 * app settings. Callers look a text up by key. Where the text has composite-format placeholders
 * such as {0} or {1}, callers fill them with string.Format-style arguments. The table is built
 * once, when the class is first touched, and no code here changes it afterwards.
 */
using System.Collections.Generic;

namespace MineLia.System.Constants.i18n.ro;

/// <summary>
/// Holds no state beyond the one table. Because the field is static, every caller shares the same
/// dictionary instance, so any entry added or removed through that reference is seen by all
/// readers.
/// </summary>
public static class ConstantMessages
{
    /// <summary>
    /// The collection initializer calls Add for each pair, so a repeated key would throw
    /// ArgumentException during type initialization, which surfaces as TypeInitializationException
    /// on first access. The readonly modifier only stops the field from being reassigned; the
    /// dictionary itself stays mutable. With the default string comparer, lookups are ordinal and
    /// case-sensitive, so "device_not_connected" misses. On a miss the indexer throws
    /// KeyNotFoundException while TryGetValue returns false. FAILED_TO_COPY and UNEXPECTED_ERROR
    /// need two arguments, and passing only one makes string.Format throw FormatException. Some
    /// keys share identical text, for example REPORT_Z_PRINTED_SUCCESSFULLY and
    /// REPORT_Z_PRINTED_SUCCESSFULLY_SERVICE.
    /// </summary>
    public static readonly Dictionary<string, string> Messages = new()
    {
        { "REQUEST_IS_NULL", "Cererea nu poate fi nulă." },
        { "DEVICE_NOT_CONNECTED", "Nu sunteți conectat la o imprimantă, verificați conexiunea și încercați din nou" },
        { "DEVICE_RESPONSE_TIMEOUT", "Imprimanta răspunde mai greu decât de obicei. Este posibil să finalizeze încă ultima operațiune (de exemplu tipărirea unui raport). Așteptați finalizarea și verificați imprimanta înainte de a încerca din nou." },

        { "BLUETOOTH_PERMISSION_REQUIRED_MESSAGE", "Permisiunea Bluetooth este necesară pentru a scana dispozitivele" },
        { "ERROR_LOADING_DEVICES_MESSAGE", "Eroare la încărcarea dispozitivelor: {0}" },

        { "PLEASE_SELECT_BLUETOOTH_DEVICE_FIRST", "Vă rugăm să selectați mai întâi un dispozitiv Bluetooth." },
        { "DEVICE_DID_NOT_RESPOND_TO_TEST", "Dispozitivul nu a răspuns la comanda de test. Conexiunea a fost întreruptă." },
        { "RECOVERY_APPLIED_DURING_CONNECTION", "Prima încercare de conectare la dispozitiv a eșuat. Dacă exista un bon deschis, acesta a fost automat inchis/anulat." },
        { "DEVICE_TEST_FAILED", "Testul dispozitivului a eșuat: {0}. Conexiunea a fost întreruptă." },
        { "FAILED_TO_CONNECT", "Eșec la conectare: {0}" },
        { "CONNECTION_FAILED_DEVICE_TROUBLESHOOTING", "Asigurați-vă că dispozitivul corect este conectat și are comunicarea activată. Dacă problema persistă, încercați să deconectați și să reconectați dispozitivul. Comunicarea de pe dispozitiv trebuie să fie activată înainte de a vă conecta la el." },

        { "SERIAL_ERROR", "Eroare Serial - {0}" },
        { "DEVICE_DISCONNECTED_SUCCESSFULLY", "Dispozitivul a fost deconectat cu succes." },
        { "DEVICE_DISCONNECTED_PHYSICALLY", "Dispozitivul a fost deconectat." },
        { "FAILED_TO_DISCONNECT", "Eșec la deconectare: {0}" },

        { "PLEASE_SELECT_SERIAL_DEVICE_FIRST", "Vă rugăm să selectați mai întâi un port COM." },

        { "WINDOWS_FILE_PRINTING_ONLY_AVAILABLE_ON_WINDOWS", "Imprimarea fișierelor Windows este disponibilă doar pe platforma Windows." },
        { "LANGUAGE_CHANGE_RESTART_CONFIRMATION", "Aceasta va reporni aplicația. Ești sigur?" },
        { "PAIRING_CODE_IS_REQUIRED", "Codul de asociere este obligatoriu." },
        { "DEVICE_NAME_NOT_AVAILABLE", "Numele dispozitivului nu este disponibil. Vă rugăm să vă asigurați că dispozitivul este conectat corect." },
        { "CLEAR_ALL_APP_DATA_CONFIRMATION", "Aceasta va șterge toate datele stocate, inclusiv:\n\n• URL-ul magazinului Shopify și token-ul de acces\n• Conexiunile dispozitivelor Bluetooth\n• Toate celelalte setări ale aplicației\n\nAceastă acțiune nu poate fi anulată. Continuați?" },
        { "ALL_APP_DATA_CLEARED_SUCCESSFULLY", "Toate datele aplicației au fost șterse cu succes.\n\nInterfața se va actualiza acum pentru a reflecta starea ștearsă." },
        { "FAILED_TO_CLEAR_APP_DATA", "Eșec la ștergerea datelor aplicației: {0}" },
        { "COULD_NOT_OPEN_WEBSITE", "Nu s-a putut deschide site-ul web: {0}" },
        { "COULD_NOT_OPEN_API_DOCUMENTATION", "Nu s-a putut deschide documentația API: {0}" },

        { "ARE_YOU_SURE_PRINT_REPORT_X", "Sunteți sigur că doriți să imprimați Raportul X?" },
        { "REPORT_X_PRINTED_SUCCESSFULLY", "Raportul X a fost imprimat cu succes." },
        { "ERROR_PRINTING_REPORT_X", "Eroare la imprimarea Raportului X: {0}" },
        { "ARE_YOU_SURE_PRINT_REPORT_Z", "Sunteți sigur că doriți să imprimați Raportul Z?" },
        { "REPORT_Z_PRINTED_SUCCESSFULLY", "Raportul Z a fost imprimat cu succes." },
        { "ERROR_PRINTING_REPORT_Z", "Eroare la imprimarea Raportului Z: {0}" },
        { "ADD_CASH_WILL_BE_IMPLEMENTED_SOON", "Adăugarea numerarului va fi implementată în curând." },
        { "REMOVE_CASH_WILL_BE_IMPLEMENTED_SOON", "Eliminarea numerarului va fi implementată în curând." },

        { "UNABLE_TO_DETERMINE_IP_ADDRESS", "Nu s-a putut determina adresa IP" },
        { "COPIED_TO_CLIPBOARD", "{0} copiat în clipboard" },
        { "FAILED_TO_COPY", "Eșec la copierea {0}: {1}" },

        { "FOLDER_PICKER_ONLY_SUPPORTED_ON_WINDOWS", "Selectorul de dosare este suportat doar pe Windows." },
        { "FAILED_TO_BROWSE_FOR_PATH", "Eșec la navigarea pentru cale: {0}" },
        { "FILE_PRINTING_PATH_SAVED_SUCCESSFULLY", "Calea de imprimare a fișierului a fost salvată cu succes!" },
        { "FAILED_TO_SAVE_FILE_PATH", "Eșec la salvarea căii fișierului: {0}" },

        { "NON_FISCAL_RECEIPT_OPENED_SUCCESSFULLY", "Bonul nefiscal a fost deschis cu succes." },
        { "NON_FISCAL_TEXT_PRINTED_SUCCESSFULLY", "Textul nefiscal a fost imprimat cu succes." },
        { "NON_FISCAL_RECEIPT_CLOSED_SUCCESSFULLY", "Bonul nefiscal a fost închis cu succes." },
        { "NON_FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY", "Bonul nefiscal a fost anulat cu succes." },
        { "FISCAL_RECEIPT_OPENED_SUCCESSFULLY", "Bonul fiscal a fost deschis cu succes." },
        { "FISCAL_TEXT_PRINTED_SUCCESSFULLY", "Textul fiscal a fost imprimat cu succes." },
        { "SALE_REGISTERED_SUCCESSFULLY", "Vânzarea a fost înregistrată cu succes." },
        { "SUBTOTAL_REGISTERED_SUCCESSFULLY", "Subtotalul a fost înregistrat cu succes." },
        { "PAYMENT_REGISTERED_SUCCESSFULLY", "Plata a fost înregistrată cu succes." },
        { "FISCAL_RECEIPT_CLOSED_SUCCESSFULLY", "Bonul fiscal a fost închis cu succes." },
        { "FISCAL_RECEIPT_CANCELLED_SUCCESSFULLY", "Bonul fiscal a fost anulat cu succes." },
        { "BAR_CODE_PRINTED_SUCCESSFULLY", "Codul de bare a fost imprimat cu succes." },
        { "NON_FISCAL_RECEIPT_PRINTED_SUCCESSFULLY", "Bonul nefiscal a fost imprimat cu succes." },
        { "RECEIPT_PRINTED_SUCCESSFULLY", "Bonul a fost imprimat cu succes." },

        { "REPORT_Z_PRINTED_SUCCESSFULLY_SERVICE", "Raportul Z a fost imprimat cu succes." },
        { "REPORT_X_PRINTED_SUCCESSFULLY_SERVICE", "Raportul X a fost imprimat cu succes." },
        { "VAT_RATES_READ_SUCCESSFULLY", "Cotele de TVA au fost citite cu succes." },
        { "CASH_REGISTER_VAT_RATES_INVALID", "Valorile TVA în casă sunt invalide." },
        { "CASH_REGISTER_VAT_RATES_NOT_CONFIGURED", "Casa nu are nicio grupă programată cu o cotă de TVA în vigoare ({0}). Nu se pot emite bonuri fiscale." },
        { "CASH_REGISTER_VAT_GROUP_NOT_ALLOWED", "Grupa de TVA {0} nu este programată cu o cotă în vigoare ({1}), deci nu poate fi folosită pe bonuri fiscale." },
        { "VAT_RATES_PROGRAMMED_SUCCESSFULLY", "Cotele de TVA au fost programate cu succes." },
        { "VAT_RATES_PROGRAMMING_SENT", "Comanda de modificare a cotelor de TVA a fost trimisă către casa de marcat. Acest model nu raportează rezultatul, deci verificați bonul tipărit." },
        { "VAT_RATES_PROGRAMMING_REFUSED", "Casa de marcat a refuzat modificarea cotelor de TVA (cod {0})." },
        { "VAT_RATES_GROUP_NOT_PROGRAMMABLE", "Grupa de TVA {0} nu poate fi programată pe o casă de marcat {1}. Grupe programabile: {2}." },
        { "VAT_RATES_RATE_OUT_OF_RANGE", "Cota de TVA pentru grupa {0} trebuie să fie între 0.00 și {1}." },
        { "VAT_RATES_NO_ENABLED_GROUP", "Cel puțin o grupă de TVA trebuie să rămână activă, altfel casa de marcat nu mai poate emite bonuri fiscale." },
        { "VAT_RATES_TREMOL_PASSWORD_REQUIRED", "Pentru o casă de marcat Tremol este nevoie de parola de operator ({0} caractere) pentru a modifica cotele de TVA." },
        { "VAT_RATES_DECIMAL_POINT_INVALID", "Setarea punctului zecimal trebuie să fie 0 (prețuri întregi) sau 2 (prețuri cu zecimale)." },
        { "INVOICE_DATA_ENTERED_AND_PRINTED_SUCCESSFULLY", "Datele facturii au fost introduse și imprimate cu succes." },
        { "SEPARATING_LINE_PRINTED_SUCCESSFULLY", "Linia de separare a fost imprimată cu succes." },

        { "SERIAL_COMMUNICATION_SERVICE_NOT_STARTED", "Serviciul de comunicare serială nu a fost pornit. Vă rugăm să vă conectați la un dispozitiv." },

        { "NO_LOCAL_IP_ADDRESS_FOUND", "Nu s-a găsit adresă IP locală" },

        { "SHOPIFY_SESSION_TOKEN_MISSING", "Token-ul de sesiune Shopify lipsește. Actualizați aplicația MineLia în Shopify POS și încercați din nou." },
        { "SHOPIFY_CREDENTIALS_INVALID", "Shopify a respins cererea. Asigurați-vă că aplicația MineLia este instalată pe magazinul dvs." },
        { "LEGACY_RECEIPT_EMPTY_REQUEST", "Bon vechi: cerere goală" },
        { "INVALID_TAX_CODE", "Cod fiscal invalid: {0}" },
        { "INVALID_COMMAND_FORMAT", "Format de comandă invalid. Așteptat: {0}, Primit: {1}" },
        { "INVALID_SEPARATING_LINE_TYPE", "Tip de linie de separare invalid: {0}" },
        { "UNKNOWN_COMMAND", "Comandă necunoscută: {0}" },
        { "INVALID_BARCODE_TYPE", "Tip de cod de bare invalid: {0}" },
        { "UNKNOWN_RECEIPT_ITEM_TYPE", "Tip de element de bon necunoscut: {0}" },
        { "UNKNOWN_RECEIPT_ITEM_TYPE_FOR_NON_FISCAL_RECEIPT", "Tip de element de bon necunoscut pentru bonul nefiscal: {0}" },
        { "C_NO_PREVIOUS_ITEM_TO_APPLY_DISCOUNT", "C: Nu există element anterior pentru a aplica reducerea" },
        { "NO_ITEMS_IN_RECEIPT", "{0}: Nu există elemente în bon" },
        { "LAST_ITEM_MUST_BE_SALE_OR_SUBTOTAL", "{0}: Ultimul element trebuie să fie o vânzare sau un subtotal" },
        { "LAST_ITEM_MUST_BE_SALE_WITH_POSITIVE_PRICE", "{0}: Ultimul element trebuie să fie o vânzare cu preț pozitiv" },
        { "RECEIPT_PRINTING_ERROR", "Eroare la imprimarea bonului: {0}" },
        { "RECEIPT_PRINTING_ERROR_RECEIPT_CANCELLED_SUCCESSFULLY", "Eroare la imprimarea bonului: {0} | Bonul a fost anulat cu succes" },
        { "RECEIPT_PRINTING_ERROR_CANCELLING_RECEIPT_ERROR", "Eroare la imprimarea bonului: {0} | Eroare la anularea bonului: {1}" },
        { "DEVICE_COMMAND_RECEIVED_BUT_NO_CONNECTED_DEVICE", "Comanda dispozitivului a fost primită, dar nu există niciun dispozitiv conectat." },

        { "REQUEST_IS_NULL_OR_EMPTY", "Cererea este nulă sau goală" },
        { "ERR_INVALID_REQUEST", "ERRINVALIDREQUEST" },
        { "ERR_CONNECTION", "ERRCONNECTION" },
        { "ERR_INTERNAL", "ERRINTERNAL" },
        { "ORDER_NOT_FOUND", "Comanda nu a fost găsită" },
        { "UNEXPECTED_ERROR", "Eroare neașteptată: {0} - {1}" },

        { "LICENSE_REQUIRED", "Acest dispozitiv nu este licențiat. Activează o licență pentru a folosi MineLia." },
        { "COMMERCE_LICENSE_REQUIRED", "Este necesară o licență Commerce pentru funcțiile Shopify." },
        { "DEVICE_AUTHORIZATION_REQUIRED", "Acest dispozitiv nu este autorizat pentru casa de marcat licențiată. Autorizează-l din ecranul Stare pentru a folosi MineLia." },
        { "FAILED_TO_PARSE_DEVICE_RESPONSE", "Eșec la parsarea răspunsului dispozitivului" },
        { "CERTIFICATE_ARCHIVE_TAR_EXTRACTION_FAILED", "Extragerea arhivei de certificate Tar a eșuat: {0}" },
        { "FILE_PATH_CANNOT_BE_EMPTY", "Calea fișierului nu poate fi goală." },
        { "INVALID_FILE_PATH_FORMAT", "Format de cale de fișier invalid." },
        { "ERR_R_PAY_NO_CASH_MESSAGE", "Nu se poate da rest pentru plăți non-cash. Prețul total trebuie să fie egal cu suma plătită." },
        { "ERR_RAPORT_Z_MESSAGE", "Trebuie să imprimați raportul Z înainte de a face această operațiune." },
        { "UNKNOWN_ERROR_CODE", "Cod de eroare necunoscut: {0}" },
        { "CLOUD_NOT_ACCESSIBLE", "Nu s-a putut accesa cloud-ul" },

        { "DAISY_DOES_NOT_SUPPORT_THIS_OPERATION", "Casele de marcat Daisy nu suportă vânzările libere, vă rugăm folosiți vânzarile cu PLU" },
        { "COULD_NOT_GET_ERROR_DESCRIPTION", "Nu s-a putut obține descrierea erorii" },
        { "DAISY_DOES_NOT_SUPPORT_COPY_OF_LAST_FISCAL_RECEIPT", "Casele de marcat Daisy nu suportă copierea ultimului bon fiscal" },
        { "DAISY_DOES_NOT_SUPPORT_CASH_IN_OUT", "Casele de marcat Daisy nu suportă operarea cash in/out" },
        { "DAISY_DOES_NOT_SUPPORT_OPEN_DRAWER", "Casele de marcat Daisy nu suportă deschiderea unui sertar" },
        { "DISPLAY_CLEARED_SUCCESSFULLY", "Ecranul a fost șters cu succes" },
        { "DISPLAY_LINE_ONE_PRINTED_SUCCESSFULLY", "Linia de text a fost imprimată cu succes" }, 
        { "DISPLAY_LINE_TWO_PRINTED_SUCCESSFULLY", "Linia de text a fost imprimată cu succes" }, 
        { "DAISY_DOES_NOT_SUPPORT_GET_Z_REPORT_FROM_FISCAL_MEMORY_BY_ID", "Casele de marcat Daisy nu suportă obținerea raportului Z din memoria fiscală" }
    };
}
