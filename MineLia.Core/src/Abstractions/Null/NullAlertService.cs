/*
 * Alert service that shows nothing and completes at once with the answer a user would give by
 * declining: false for accept/cancel, Cancel for a three-way choice.
 */
namespace MineLia.Abstractions.Null;

public sealed class NullAlertService : IAlertService
{
    public Task DisplayAlertAsync(string title, string message, string cancel, object? preferredElement = null) => Task.CompletedTask;
    public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel, object? preferredElement = null) => Task.FromResult(false);
    public Task<AlertChoice> DisplayChoiceAsync(string title, string message, string primary, string secondary, string cancel, object? preferredElement = null) => Task.FromResult(AlertChoice.Cancel);
}
