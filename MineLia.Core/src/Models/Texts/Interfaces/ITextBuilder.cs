/*
 * Fluent builder for printed Text: message, bold, italic, underline, height and alignment, or all
 * from a PrintTextRequest, then Build.
 */
using MineLia.DTOs.App.Requests;

namespace MineLia.Models.Texts.Interfaces;

public interface ITextBuilder
{
    Text Build();


    ITextBuilder Message(string message);

    ITextBuilder Bold(bool bold);

    ITextBuilder Italic(bool italic);

    ITextBuilder Height(TextHeight height);

    ITextBuilder Underline(bool underline);

    ITextBuilder Alignment(TextAlignment alignment);

    ITextBuilder FromDTO(PrintTextRequest request);
}
