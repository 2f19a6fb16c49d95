/*
 * Attribute taking a delegate type that marks methods as native callbacks for Mono AOT.
 */
namespace MineLia.Desktop.Transport.Mac.Services.AOT;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class MonoPInvokeCallbackAttribute(Type type) : Attribute;
