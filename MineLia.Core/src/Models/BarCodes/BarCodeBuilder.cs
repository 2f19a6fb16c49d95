/*
 * Builds a validated BarCode step by step for the cash register type the resolver reports. Type
 * checks the requested symbology against a fixed list for each device, and Data checks the text
 * against rules for the type already set. The remaining setters check ranges on optional print
 * settings, and every failure throws InvalidValueException. Type must come before Data, because
 * Data validates against the current type, which starts as EAN8. FromDTO applies a request through
 * the same setters in that order, and Build returns the single BarCode instance the builder has
 * been changing.
 */
using MineLia.Models.BarCodes.Interfaces;
using MineLia.System.Constants.Enums;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.BarCodes;

public class BarCodeBuilder : IBarCodeBuilder
{
    /// <summary>
    /// A single instance is changed by every setter and returned by Build, so setter calls made
    /// after Build still change the returned object.
    /// </summary>
    private readonly BarCode _barCode;

    public BarCodeBuilder()
    {
        // Starts as EAN8 with empty data, so Build fails until Data succeeds, and Data called
        // without Type is validated as EAN8.
        _barCode = new BarCode
        {
            Type = BarCodeType.EAN8,
            Data = ""
        };
    }

    public IBarCodeBuilder Type(BarCodeType type)
    {
        // The device type is resolved again on every call, so the allowed list reflects the
        // resolver's answer at that moment.
        var deviceType = CashRegisterTypeResolver.Resolve();

        var supportedTypes = deviceType switch
        {
            CashRegisterType.Datecs => new[]
            {
                BarCodeType.EAN8, BarCodeType.EAN13, BarCodeType.Code128, BarCodeType.QRCode,
                BarCodeType.Interleaved2Of5, BarCodeType.PDF417Truncated, BarCodeType.PDF417
            },
            CashRegisterType.Daisy => new[]
            {
                BarCodeType.EAN8, BarCodeType.EAN13, BarCodeType.Code128, BarCodeType.Standard2Of5,
                BarCodeType.Interleaved2Of5, BarCodeType.Interleaved2Of5Mod10, BarCodeType.UPC_E,
                BarCodeType.UPC_A, BarCodeType.Code39, BarCodeType.Code39Mod43, BarCodeType.Code93,
                BarCodeType.CODEBAR, BarCodeType.POSTNET
            },
            CashRegisterType.Tremol => new[]
            {
                BarCodeType.EAN8, BarCodeType.EAN13, BarCodeType.Code128, BarCodeType.Interleaved2Of5,
                BarCodeType.UPC_E, BarCodeType.UPC_A, BarCodeType.Code39, BarCodeType.Code93,
                BarCodeType.CODEBAR
            },
            _ => Array.Empty<BarCodeType>()
        };

        if (!supportedTypes.Contains(type))
        {
            throw new InvalidValueException(@$"Barcode type {type} is not supported by {deviceType} cash registers.");
        }

        // Changing the type does not recheck data already set: Data("12345670") followed by
        // Type(Code128) keeps the EAN8 data under the new type.
        _barCode.Type = type;
        return this;
    }

    public IBarCodeBuilder Data(string data)
    {
        // Blank input is rejected here, so the per-type checks below never see an empty or
        // whitespace-only string; spaces inside non-blank data still pass for types that allow
        // code 32.
        if (string.IsNullOrWhiteSpace(data))
        {
            throw new InvalidValueException("Data is empty or invalid.");
        }

        ValidateDataForBarcodeType(data, _barCode.Type);

        _barCode.Data = data;
        return this;
    }

    /// <summary>
    /// Applies the length and character rules for each type. For example, "1234567" fails EAN8 at
    /// the length check, and "ABC" passes Code128 with length 3 and codes 65 to 67. Types checked
    /// with char.IsDigit also accept non-ASCII Unicode decimal digits, because that method tests
    /// the Unicode category.
    /// </summary>
    private static void ValidateDataForBarcodeType(string data, BarCodeType type)
    {
        switch (type)
        {
            case BarCodeType.EAN8:
                if (data.Length != 8 || !data.All(char.IsDigit))
                {
                    throw new InvalidValueException("EAN8 barcode data must contain exactly 8 digits.");
                }
                break;

            case BarCodeType.EAN13:
                if (data.Length != 13 || !data.All(char.IsDigit))
                {
                    throw new InvalidValueException("EAN13 barcode data must contain exactly 13 digits.");
                }
                break;

            case BarCodeType.Code128:
                if (data.Length < 3 || data.Length > 31)
                {
                    throw new InvalidValueException("Code128 barcode data length must be between 3 and 31 symbols.");
                }
                // Codes 32 to 127 cover printable ASCII plus code 127; tabs, newlines and
                // non-ASCII letters are rejected.
                if (!data.All(c => c >= 32 && c <= 127))
                {
                    throw new InvalidValueException("Code128 barcode data must contain only ASCII characters (codes 32-127).");
                }
                break;

            case BarCodeType.QRCode:
                if (data.Length < 3 || data.Length > 279)
                {
                    throw new InvalidValueException("QR code data length must be between 3 and 279 symbols.");
                }
                if (!data.All(c => c >= 32 && c <= 127))
                {
                    throw new InvalidValueException("QR code data must contain only ASCII characters (codes 32-127).");
                }
                break;

            case BarCodeType.Interleaved2Of5:
                if (data.Length < 3 || data.Length > 22)
                {
                    throw new InvalidValueException("Interleaved 2of5 barcode data length must be between 3 and 22 characters.");
                }
                if (!data.All(char.IsDigit))
                {
                    throw new InvalidValueException("Interleaved 2of5 barcode data must contain only digits.");
                }
                break;

            // Only a maximum is enforced here; because blank data is already rejected, the
            // accepted range is 1 to 9 digits.
            case BarCodeType.Standard2Of5:
                if (data.Length > 9)
                {
                    throw new InvalidValueException("2/5 standard barcode data must contain no more than 9 digits.");
                }
                if (!data.All(char.IsDigit))
                {
                    throw new InvalidValueException("2/5 standard barcode data must contain only digits.");
                }
                break;

            case BarCodeType.Interleaved2Of5Mod10:
                if (data.Length > 18)
                {
                    throw new InvalidValueException("Interleaved 2of5 mod10 barcode data must contain no more than 18 digits.");
                }
                if (!data.All(char.IsDigit))
                {
                    throw new InvalidValueException("Interleaved 2of5 mod10 barcode data must contain only digits.");
                }
                break;

            case BarCodeType.PDF417Truncated:
                if (data.Length < 3 || data.Length > 400)
                {
                    throw new InvalidValueException("PDF417 truncated barcode data length must be between 3 and 400 symbols.");
                }
                if (!data.All(c => c >= 32 && c <= 127))
                {
                    throw new InvalidValueException("PDF417 truncated barcode data must contain only ASCII characters (codes 32-127).");
                }
                break;

            case BarCodeType.PDF417:
                if (data.Length < 3 || data.Length > 400)
                {
                    throw new InvalidValueException("PDF417 barcode data length must be between 3 and 400 symbols.");
                }
                if (!data.All(c => c >= 32 && c <= 127))
                {
                    throw new InvalidValueException("PDF417 barcode data must contain only ASCII characters (codes 32-127).");
                }
                break;

            case BarCodeType.UPC_E:
                if (data.Length != 8 || !data.All(char.IsDigit))
                {
                    throw new InvalidValueException("UPC-E barcode data must contain exactly 8 digits.");
                }
                // Checked after the length and digit test, so "01234565" passes while "11234565"
                // fails here.
                if (data[0] != '0')
                {
                    throw new InvalidValueException("UPC-E barcode data must start with digit 0.");
                }
                break;

            case BarCodeType.UPC_A:
                // Exactly 11 digits are required, so a 12-digit value is rejected.
                if (data.Length != 11 || !data.All(char.IsDigit))
                {
                    throw new InvalidValueException("UPC-A barcode data must contain exactly 11 digits.");
                }
                break;

            case BarCodeType.Code39:
                if (data.Length > 9)
                {
                    throw new InvalidValueException("Code39 barcode data must contain no more than 9 symbols.");
                }
                if (!data.All(c => c >= 32 && c <= 127))
                {
                    throw new InvalidValueException("Code39 barcode data must contain only ASCII characters (codes 32-127).");
                }
                break;

            case BarCodeType.Code39Mod43:
                if (data.Length > 8)
                {
                    throw new InvalidValueException("Code39 mod43 barcode data must contain no more than 8 symbols.");
                }
                if (!data.All(c => c >= 32 && c <= 127))
                {
                    throw new InvalidValueException("Code39 mod43 barcode data must contain only ASCII characters (codes 32-127).");
                }
                break;

            case BarCodeType.Code93:
                if (data.Length > 11)
                {
                    throw new InvalidValueException("Code93 barcode data must contain no more than 11 symbols.");
                }
                // Unlike the ASCII-range types, only digits and A to Z are allowed, so lowercase
                // letters and spaces fail.
                if (!data.All(c => char.IsDigit(c) || (c >= 'A' && c <= 'Z')))
                {
                    throw new InvalidValueException("Code93 barcode data must contain only digits and uppercase letters.");
                }
                break;

            case BarCodeType.CODEBAR:
                if (data.Length > 14)
                {
                    throw new InvalidValueException("CODEBAR barcode data must contain no more than 14 symbols.");
                }
                // Only uppercase A to D are accepted as letters, so a lowercase a fails.
                if (!data.All(c => char.IsDigit(c) || c == 'A' || c == 'B' || c == 'C' || c == 'D'))
                {
                    throw new InvalidValueException("CODEBAR barcode data must contain only digits and letters A, B, C, D.");
                }
                break;

            case BarCodeType.POSTNET:
                if (data.Length > 13)
                {
                    throw new InvalidValueException("POSTNET barcode data must contain no more than 13 digits.");
                }
                if (!data.All(char.IsDigit))
                {
                    throw new InvalidValueException("POSTNET barcode data must contain only digits.");
                }
                break;

            // Every type that Type can accept for a known device has a case above.
            default:
                throw new InvalidValueException($"Unsupported barcode type: {type}");
        }
    }

    public IBarCodeBuilder QrSize(int? qrSize)
    {
        // The size applies only to QR and PDF417 types; for any other type the value is ignored
        // without error and QrSize stays unchanged.
        if (_barCode.Type == BarCodeType.QRCode ||
            _barCode.Type == BarCodeType.PDF417 ||
            _barCode.Type == BarCodeType.PDF417Truncated)
        {
            // Comparisons with a null int? are false, so null passes this check and clears the
            // size, while 2 or 11 throws.
            if (qrSize < 3 || qrSize > 10)
            {
                throw new InvalidValueException("QR size must be between 3 and 10.");
            }
            _barCode.QrSize = qrSize;
        }

        return this;
    }

    public IBarCodeBuilder Position(BarCodePosition? position)
    {
        _barCode.Position = position;
        return this;
    }

    public IBarCodeBuilder Scale(int? scale)
    {
        // A null scale compares false and is stored as null; 0 is allowed and -1 throws.
        if (scale < 0)
        {
            throw new InvalidValueException("Scale must be greater than or equal to 0.");
        }
        
        _barCode.Scale = scale;
        return this;
    }

    public IBarCodeBuilder Height(int? height)
    {
        // Same rule as Scale: null and 0 are accepted and negative values throw.
        if (height < 0)
        {
            throw new InvalidValueException("Height must be greater than or equal to 0.");
        }
        
        _barCode.Height = height;
        return this;
    }

    public IBarCodeBuilder PrintText(bool? printText)
    {
        _barCode.PrintText = printText;
        return this;
    }

    public BarCode Build()
    {
        // Guards the EAN8 default with empty data, so a builder on which Data never succeeded
        // cannot produce a barcode.
        if (string.IsNullOrWhiteSpace(_barCode.Data))
        {
            throw new InvalidValueException("Data is empty or invalid.");
        }

        return _barCode;
    }

    public IBarCodeBuilder FromDTO(DTOs.App.Requests.BarCodeRequest request)
    {
        // Type runs before Data so the data is validated against the requested type, and QrSize
        // runs after Type for the same reason, since it checks the current type. The first setter
        // that fails throws, and the fields set before it stay applied.
        Type(request.Type);
        Data(request.Data);
        QrSize(request.QrSize);
        Position(request.Position);
        Scale(request.Scale);
        Height(request.Height);
        PrintText(request.PrintText);

        return this;
    }
}
