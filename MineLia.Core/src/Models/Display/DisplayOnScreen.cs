/*
 * Carries the two text lines for the customer display; the builder from CreateBuilder limits their
 * length and requires at least one to be non-blank.
 */
using MineLia.Models.Display.Interfaces;

namespace MineLia.Models.Display
{
    public class DisplayOnScreen
    {
        public string? UpperText { get; set; }
        public string? LowerText { get; set; }

        public static IDisplayOnScreenBuilder CreateBuilder()
        {
            return new DisplayOnScreenBuilder();
        }
    }
}
