/*
 * Contract that returns the available ProviderOption list synchronously, as a read-only list.
 */
namespace RemoteVault.Core.Services;

public interface IProviderCatalog
{
    IReadOnlyList<ProviderOption> GetProviders();
}
