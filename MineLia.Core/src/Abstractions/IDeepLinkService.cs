/*
 * Publishes incoming link URIs through LinkReceived and lets callers poll for a pending one via
 * TryConsumePending.
 */
namespace MineLia.Abstractions;

public interface IDeepLinkService
{
    event EventHandler<Uri>? LinkReceived;

    bool TryConsumePending(out Uri uri);

    void Publish(Uri uri);
}
