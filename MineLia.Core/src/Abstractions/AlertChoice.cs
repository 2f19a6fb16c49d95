/*
 * Three outcomes of a choice prompt; Cancel, value 2, is what NullAlertService always returns.
 */
namespace MineLia.Abstractions;

public enum AlertChoice
{
    Primary = 0,
    Secondary = 1,
    Cancel = 2
}
