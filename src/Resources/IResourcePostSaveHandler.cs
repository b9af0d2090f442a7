/*
 * Contract for handlers of a ResourcePostSaveContext: CanHandle reports whether a handler applies
 * to a resource key, and HandleAsync does the work.
 */
using System.Data.Common;
using System.Threading.Tasks;
using Abp;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NpgsqlTypes;
using Abp.Extensions;
#pragma warning disable 1591

namespace Bpm.DynamicQL.Resources
{
    public interface IResourcePostSaveHandler
    {
        bool CanHandle(string resourceKey);
        Task HandleAsync(ResourcePostSaveContext context);
    }
}
