using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Bpm.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("module")]
    public class StartTests(ModuleFixture fixture)
    {
        [Fact]
        public async Task Module_boots_and_reaches_postgresql()
        {
            using var unitOfWork = fixture.Ioc.Resolve<IUnitOfWorkManager>().Begin();
            var dbContext = fixture.Ioc.Resolve<IDbContextProvider<BpmDbContext>>().GetDbContext();

            var count = await dbContext.DynamicEntityDefinitions.CountAsync();

            Assert.True(count >= 0);
            Assert.Same(dbContext, fixture.Ioc.Resolve<IDbContextProvider<BpmDbContext>>().GetDbContext());
            await unitOfWork.CompleteAsync();
        }
    }
}
