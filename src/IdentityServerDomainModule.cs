/*
 * Adds IdentityServer and immediately hands the new builder to every action queued with
 * PreConfigure<IIdentityServerBuilder>. That is how the host's signing key, resources and clients
 * take effect. Those actions must be queued in a PreConfigureServices phase, before this
 * ConfigureServices runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.IdentityServer;

[DependsOn(typeof(AbpIdentityDomainModule))]
public class IdentityServerDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.ExecutePreConfiguredActions(context.Services.AddIdentityServer());
    }
}
