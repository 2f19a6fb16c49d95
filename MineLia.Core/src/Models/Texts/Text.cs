/*
 * Describes one line of printed text with its styling and builds it through TextBuilder, which
 * fills a single Text instance. Message converts diacritics with DeviceTextFormatter before
 * storing, and FromDTO copies a PrintTextRequest, turning missing flags into false and missing
 * height or alignment into the enum default. Build hands out the instance only when the message
 * has visible characters.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models;
using MineLia.Models.Texts.Interfaces;
using MineLia.System.Exceptions;
using MineLia.System.Helpers;

namespace MineLia.Models.Texts;

public class Text
{
    public required string Message { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public TextHeight? Height { get; set; }
    public bool? Underline { get; set; }
    public TextAlignment? Alignment { get; set; }

    public static ITextBuilder CreateBuilder() => new TextBuilder();
}

public class TextBuilder : ITextBuilder
{
    private readonly Text _text;
    public TextBuilder()
    {
        // The required Message starts blank so the object can be created at all; Build throws if
        // it is never replaced.
        _text = new Text
        {
            Message = ""
        };
    }
    public ITextBuilder Message(string message)
    {
        _text.Message = DeviceTextFormatter.ConvertDiacriticsToLatin(message);
        return this;
    }

    public ITextBuilder Bold(bool bold)
    {
        _text.Bold = bold;
        return this;
    }

    public ITextBuilder Italic(bool italic)
    {
        _text.Italic = italic;
        return this;
    }

    public ITextBuilder Height(TextHeight height)
    {
        _text.Height = height;
        return this;
    }

    public ITextBuilder Underline(bool underline)
    {
        _text.Underline = underline;
        return this;
    }

    public ITextBuilder Alignment(TextAlignment alignment)
    {
        _text.Alignment = alignment;
        return this;
    }

    public ITextBuilder FromDTO(PrintTextRequest request)
    {
        // Message runs first, so the stored text is already converted; a whitespace-only message
        // passes here and fails later in Build.
        return Message(request.Message)
            .Bold(request.Bold ?? false)
            .Italic(request.Italic ?? false)
            .Height(request.Height ?? default)
            .Underline(request.Underline ?? false)
            .Alignment(request.Alignment ?? default);
    }

    public Text Build()
    {
        if (!string.IsNullOrWhiteSpace(_text.Message))
        {
            return _text;
        }

        throw new InvalidValueException("Text is empty or invalid.");
    }
}
