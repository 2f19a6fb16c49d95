/*
 * Text height; Normal is zero, the default, and Half follows Double.
 */
namespace MineLia.Models.Texts;

public enum TextHeight
{
    Normal = 0,
    Double = 1,
    Half = 2
}
