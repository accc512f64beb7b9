// Stand-ins for ABP packages that no registry here serves: only what the grant validator uses.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity
{
    public class AbpIdentityDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddIdentityCore<IdentityUser>().AddEntityFrameworkStores<IdentityDbContext>();
        }
    }

    public class IdentityUser : IdentityUser<Guid>
    {
        public Guid? TenantId { get; set; }
    }

    public class IdentityDbContext : IdentityUserContext<IdentityUser, Guid>
    {
        public IdentityDbContext(DbContextOptions<IdentityDbContext> options) : base(options)
        {
        }
    }

    public class IdentitySecurityLogContext
    {
        public string Identity { get; set; }
        public string Action { get; set; }
        public string UserName { get; set; }
        public string ClientId { get; set; }
    }

    public static class IdentitySecurityLogActionConsts
    {
        public const string LoginSucceeded = "LoginSucceeded";
    }

    public class IdentitySecurityLogManager : ITransientDependency
    {
        private readonly ILogger<IdentitySecurityLogManager> _logger;

        public IdentitySecurityLogManager(ILogger<IdentitySecurityLogManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// This stub only writes the entry to the logger and returns. ABP's manager fills in more
        /// fields and saves the entry through a security-log store.
        /// </summary>
        public Task SaveAsync(IdentitySecurityLogContext context)
        {
            _logger.LogInformation("Security log: {Identity} {Action} {UserName} {ClientId}",
                context.Identity, context.Action, context.UserName, context.ClientId);
            return Task.CompletedTask;
        }
    }

    public static class IdentityResultExtensions
    {
        /// <summary>
        /// This stub throws InvalidOperationException. ABP's CheckErrors throws its own
        /// AbpIdentityResultException.
        /// </summary>
        public static void CheckErrors(this IdentityResult result)
        {
            if (!result.Succeeded)
            {
                throw new InvalidOperationException(result.ToString());
            }
        }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
    }

    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency
    {
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventBus
    {
    }

    public class NullDistributedEventBus : IDistributedEventBus, ISingletonDependency
    {
    }
}

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string TenantId = "tenantid";
    }
}
