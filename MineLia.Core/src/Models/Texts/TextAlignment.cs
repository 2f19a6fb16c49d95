/*
 * Horizontal text alignment; Left is zero, the default value.
 */
namespace MineLia.Models.Texts;

public enum TextAlignment
{
    Left = 0,
    Center = 1,
    Right = 2
}
