/*
 * Runs the example host for the wechat-user grant. HostModule's module graph is registered, the
 * app is built, the modules are initialized (which seeds data), and the IdentityServer middleware
 * is added. HostModule queues the IdentityServer setup: a non-persisted developer signing key, an
 * "api" resource listing the AppId, OpenId, UnionId and tenantid claim types, and a client "app"
 * allowed only the "wechat-user" grant. It also points both DbContexts at one in-memory database,
 * then creates alice and three WeChat app-user rows.
 */
using System;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IxvoLio.Abp.IdentityServer.WechatAppUser;
using IxvoLio.Abp.Wechat;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

var builder = WebApplication.CreateBuilder(args);
var application = await builder.Services.AddApplicationAsync<HostModule>();
var app = builder.Build();
// Must follow Build because it needs app.Services. This is the call that runs
// OnApplicationInitializationAsync and seeds the store.
await application.InitializeAsync(app.Services);
app.UseIdentityServer();
await app.RunAsync();

[DependsOn(typeof(AbpIdentityServerWechatAppUserModule))]
public class HostModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // PreConfigure only queues this action. It runs when IdentityServerDomainModule passes the
        // builder from AddIdentityServer to ExecutePreConfiguredActions. The false argument keeps
        // the developer key in memory instead of writing it to disk.
        PreConfigure<IIdentityServerBuilder>(builder => builder
            .AddDeveloperSigningCredential(false)
            .AddInMemoryApiResources(new[] { new ApiResource("api", new[] { "AppId", "OpenId", "UnionId", "tenantid" }) })
            .AddInMemoryClients(new[]
            {
                new Client
                {
                    ClientId = "app",
                    ClientSecrets = { new Secret("secret".Sha256()) },
                    AllowedGrantTypes = { "wechat-user" },
                    AllowedScopes = { "api" }
                }
            }));
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Both contexts use the name "Host". With the EF Core in-memory provider, that name
        // selects one shared in-memory database.
        context.Services.AddDbContext<IdentityDbContext>(options => options.UseInMemoryDatabase("Host"));
        context.Services.AddDbContext<WechatDbContext>(options => options.UseInMemoryDatabase("Host"));
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        // TenantId is a fresh Guid on every start, so the tests read it back from the store rather
        // than hard-coding it.
        var alice = new IdentityUser { UserName = "alice", TenantId = Guid.NewGuid() };
        (await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().CreateAsync(alice)).CheckErrors();
        var wechat = scope.ServiceProvider.GetRequiredService<WechatDbContext>();
        // Covers three cases: row 1 bound to alice with a UnionId, row 2 with no UserId, and row 3
        // bound to a random Guid that matches no user. The tests expect a token only for row 1.
        wechat.AddRange(
            new WeChatAppUser { Id = new Guid("00000000-0000-0000-0000-000000000001"), AppId = "wx", OpenId = "open-1", UnionId = "union-1", UserId = alice.Id },
            new WeChatAppUser { Id = new Guid("00000000-0000-0000-0000-000000000002"), AppId = "wx", OpenId = "open-2" },
            new WeChatAppUser { Id = new Guid("00000000-0000-0000-0000-000000000003"), AppId = "wx", OpenId = "open-3", UserId = Guid.NewGuid() });
        await wechat.SaveChangesAsync();
    }
}
