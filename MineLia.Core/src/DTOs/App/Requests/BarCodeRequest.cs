using MineLia.Models.BarCodes;
using System.Text.Json.Serialization;

namespace MineLia.DTOs.App.Requests;

// v3.1 B.30 PrintBarCodeText(X100) — bar code or QR code on a non-fiscal receipt.
public class BarCodeRequest
{
    /// <summary>
    /// Each comment after the first names the parameter byte and the allowed range.
    /// </summary>
    public required BarCodeType Type { get; set; }
    /// <summary>
    /// Always required; the remaining fields are optional and may be left null.
    /// </summary>
    public required string Data { get; set; }          // up to 255 chars (ASCII 20h–FFh)
    /// <summary>
    /// Applies to QR codes only.
    /// </summary>
    public int? QrSize { get; set; }                    // 1–7 — QR module size (0x01)
    public BarCodePosition? Position { get; set; }      // 0x02
    public int? Scale { get; set; }                     // 1–3 — horizontal scale (0x03)
    public int? Height { get; set; }                    // 1–255 chars — vertical height (0x04)
    public bool? PrintText { get; set; }                // 0x05 — show text under code
}
