/*
 * Defines the WeChat app-user record, its EF Core context and a repository that looks rows up by
 * primary key. The module class configures nothing, so the host has to register the context's
 * options itself.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.Wechat;

public class WechatDomainModule : AbpModule
{
}

public class WeChatAppUser
{
    public Guid Id { get; set; }
    public string AppId { get; set; }
    public string OpenId { get; set; }
    public string UnionId { get; set; }
    /// <summary>
    /// Nullable, so a row can exist without being linked to an identity user. The host seeds one
    /// such row.
    /// </summary>
    public Guid? UserId { get; set; }
}

public interface IWeChatAppUserRepository
{
    Task<WeChatAppUser> FindAsync(Guid id);
}

public class WechatDbContext : DbContext
{
    public WechatDbContext(DbContextOptions<WechatDbContext> options) : base(options)
    {
    }

    public DbSet<WeChatAppUser> WeChatAppUsers { get; set; }
}

public class EfCoreWeChatAppUserRepository : IWeChatAppUserRepository, ITransientDependency
{
    private readonly WechatDbContext _dbContext;

    public EfCoreWeChatAppUserRepository(WechatDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<WeChatAppUser> FindAsync(Guid id)
    {
        // DbSet.FindAsync returns an already tracked entity without a query if there is one,
        // otherwise it queries by key. It yields null when no row has that id.
        return await _dbContext.WeChatAppUsers.FindAsync(id).ConfigureAwait(false);
    }
}
