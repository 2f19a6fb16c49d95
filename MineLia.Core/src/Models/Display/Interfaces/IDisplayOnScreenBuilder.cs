/*
 * Fluent builder for a DisplayOnScreen with upper and lower text, finished by Build.
 */
namespace MineLia.Models.Display.Interfaces;

public interface IDisplayOnScreenBuilder
{
    DisplayOnScreen Build();

    IDisplayOnScreenBuilder UpperText(string upperText);

    IDisplayOnScreenBuilder LowerText(string lowerText);
}
