// Stand-in for Abp.EntityFrameworkCore's IDbContextProvider<TDbContext> (package not served):
// only the member the module calls, GetDbContext().
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public interface IDbContextProvider<out TDbContext>
        where TDbContext : DbContext
    {
        TDbContext GetDbContext();
    }
}
