/*
 * Shows modal alerts and returns the user's answer; each method takes an optional, untyped
 * preferredElement, and NullAlertService implements all three without showing anything.
 */
namespace MineLia.Abstractions;

public interface IAlertService
{
    Task<AlertChoice> DisplayChoiceAsync(string title, string message, string primary, string secondary, string cancel, object? preferredElement = null);
    Task DisplayAlertAsync(string title, string message, string cancel, object? preferredElement = null);

    Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel, object? preferredElement = null);
}
