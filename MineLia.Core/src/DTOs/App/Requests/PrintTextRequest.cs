/*
 * Describes one line of text to print: a required message, plus optional bold, italic, underline,
 * height and alignment settings.
 */
using System.Text.Json.Serialization;
using MineLia.Models.Texts;

namespace MineLia.DTOs.App.Requests;

public class PrintTextRequest
{
    public required string Message { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public TextHeight? Height { get; set; }
    public bool? Underline { get; set; }
    public TextAlignment? Alignment { get; set; }
}
