/*
 * Builds a DisplayOnScreen with an upper and a lower line, each limited to 20 characters, set
 * directly or copied from a DisplayOnScreenRequest. Build requires at least one line to contain
 * non-whitespace text and returns the builder's own instance.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.Display.Interfaces;
using MineLia.System.Exceptions;

namespace MineLia.Models.Display
{
    public class DisplayOnScreenBuilder : IDisplayOnScreenBuilder
    {
        private readonly DisplayOnScreen _displayOnScreen;

        public DisplayOnScreenBuilder()
        {
            // Both lines start as empty strings, so Build fails unless a setter supplies text.
            _displayOnScreen = new DisplayOnScreen
            {
                UpperText = "",
                LowerText = ""
            };
        }

        public DisplayOnScreen Build()
        {
            if (
                string.IsNullOrWhiteSpace(_displayOnScreen.UpperText)
                && string.IsNullOrWhiteSpace(_displayOnScreen.LowerText)
            )
            {
                throw new InvalidValueException(
                    "Upper text and lower text cannot be empty at the same time."
                );
            }
            return _displayOnScreen;
        }

        public IDisplayOnScreenBuilder LowerText(string lowerText)
        {
            // Null passes this check and is stored as is; Build then treats it like an empty line.
            if (lowerText != null && lowerText.Length > 20)
            {
                throw new InvalidValueException("Lower text cannot be longer than 20 characters.");
            }
            _displayOnScreen.LowerText = lowerText;
            return this;
        }

        public IDisplayOnScreenBuilder UpperText(string upperText)
        {
            if (upperText != null && upperText.Length > 20)
            {
                throw new InvalidValueException("Upper text cannot be longer than 20 characters.");
            }
            _displayOnScreen.UpperText = upperText;
            return this;
        }

        public IDisplayOnScreenBuilder FromDTO(DisplayOnScreenRequest request)
        {
            // Both request lines go through the setters unconditionally, so the length limit
            // applies to each, and null values replace the empty defaults.
            UpperText(request.UpperText);
            LowerText(request.LowerText);

            return this;
        }
    }
}
