/*
 * Registers the core's services in the dependency-injection container, almost all as singletons,
 * in groups: device state and the local API, the cloud link, the cloud command handlers and the
 * Shopify gateway. It then adds the hosted services, which the generic host starts in the order
 * they are added. The last three hosted-service registrations resolve the singleton already
 * registered for their type, so the instance the host starts and stops is the same one other
 * services get injected. The method returns the collection it was given so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using MineLia.Cloud.Commands;
using MineLia.Cloud.Commands.Handlers;
using MineLia.Cloud.Services;
using MineLia.Hosting;
using MineLia.Providers;
using MineLia.Services;
using MineLia.Services.VatRates;
using MineLia.ShopifyGateway;
using MineLia.States.Devices;

namespace MineLia;

/// <summary>
/// DI registration for the core services, cloud commands and hosted services. The transports and
/// the alert service come from the host.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddMineLiaCore(this IServiceCollection services)
    {
        // Device, state and local API
        services.AddSingleton<DeviceStateService>();
        services.AddSingleton<DeviceCommunicationLogProvider>();
        services.AddSingleton<DeviceCommandService>();
        services.AddSingleton<VatRatesStore>();
        services.AddSingleton<DeclaredVatRatesStore>();
        services.AddSingleton<VatRatesService>();
        services.AddSingleton<CommandExecutionGate>();
        services.AddSingleton<CertificatesService>();
        services.AddSingleton<SecretsService>();
        // A factory registration: one HttpClient is created on first resolve and shared by every
        // consumer for the container's lifetime.
        services.AddSingleton(_ => new HttpClient());

        // Cloud
        services.AddSingleton<CloudTokenStore>();
        services.AddSingleton<LicenseCacheStore>();
        services.AddSingleton<CloudPairingApiService>();
        services.AddSingleton<CloudPairingService>();
        services.AddSingleton<CloudConnectionService>();
        services.AddSingleton<CloudBridgeCoordinator>();
        services.AddSingleton<DeviceLicenseService>();
        services.AddSingleton<LicensingApiService>();
        services.AddSingleton<LicensingSessionHubClient>();
        services.AddSingleton<ReceiptReportingService>();
        services.AddSingleton<VatRatesSyncService>();
        services.AddSingleton<CommandRegistry>();
        services.AddSingleton<CommandDispatcher>();

        // Cloud commands, looked up by CommandRegistry
        services.AddSingleton<ICommandHandler, PingCommandHandler>();
        // These handlers and the one above share the ICommandHandler service type. Resolving
        // IEnumerable<ICommandHandler> yields all seven in registration order, while resolving a
        // single ICommandHandler gives only the last one added.
        services.AddSingleton<ICommandHandler, PrintFiscalReceiptCommandHandler>();
        services.AddSingleton<ICommandHandler, PrintNonFiscalReceiptCommandHandler>();
        services.AddSingleton<ICommandHandler, PrintReportXCommandHandler>();
        services.AddSingleton<ICommandHandler, PrintReportZCommandHandler>();
        services.AddSingleton<ICommandHandler, ReadVatRatesCommandHandler>();
        services.AddSingleton<ICommandHandler, ProgramVatRatesCommandHandler>();

        // Shopify
        services.AddSingleton<ShopifyGatewayConfigStore>();
        services.AddSingleton<ShopifyOrderPrintService>();
        services.AddSingleton<ShopifyGatewayCommandDispatcher>();
        services.AddSingleton<ShopifyGatewayService>();
        // Registered as a plain singleton here so that the hosted-service registration below can
        // forward to this same instance.
        services.AddSingleton<ShopifyGatewayHostedService>();

        // Hosted services, started in this order
        services.AddHostedService<I18nInitializerHost>();
        services.AddHostedService<SecretsInitializerHost>();
        services.AddHostedService<CommandRegistryValidatorHost>();
        services.AddHostedService<ConnectionProviderInitializerHost>();
        services.AddHostedService<EmbedIoLocalServerHost>();
        services.AddHostedService<EmbedIoSecureServerHost>();
        // Forwarding through GetRequiredService keeps one instance. A type-based AddHostedService
        // would build a second instance that the rest of the app never sees.
        services.AddHostedService(sp => sp.GetRequiredService<ReceiptReportingService>());
        services.AddHostedService(sp => sp.GetRequiredService<VatRatesSyncService>());
        services.AddHostedService(sp => sp.GetRequiredService<ShopifyGatewayHostedService>());

        return services;
    }
}
