/*
 * Maps records, definitions and tenants to their PostgreSQL tables. It also declares two keyless
 * row shapes that raw SQL queries project into. The record Document is stored in a jsonb column as
 * compact JSON text and parsed back into a JObject on read. Every DateTime property is forced to a
 * zone-less timestamp column.
 */
using Bpm.MultiTenancy;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bpm.EntityFrameworkCore
{
    /// <summary>
    /// The product's DbContext over PostgreSQL (tables in src/schema.sql). No global query
    /// filters: the module writes its own tenant and soft-delete conditions.
    /// </summary>
    public class BpmDbContext : DbContext
    {
        public DbSet<DynamicEntity> DynamicEntities { get; set; }
        public DbSet<DynamicEntityDefinition> DynamicEntityDefinitions { get; set; }
        public DbSet<DynamicEntityQuery> DynamicEntitiesQuery { get; set; }
        public DbSet<DynamicEntityQueryCount> DynamicEntitiesCountQuery { get; set; }
        public DbSet<Tenant> Tenants { get; set; }

        public BpmDbContext(DbContextOptions<BpmDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<DynamicEntity>(b =>
            {
                b.ToTable("DynamicEntity");
                // The comparer compares documents by deep equality and snapshots them with
                // DeepClone. Without it, edits made inside the same JObject instance would not be
                // detected as changes on save.
                b.Property(e => e.Document)
                    .HasColumnType("jsonb")
                    .HasConversion(
                        v => v == null ? null : v.ToString(Formatting.None),
                        v => v == null ? null : JObject.Parse(v),
                        new ValueComparer<JObject>(
                            (a, b) => JToken.DeepEquals(a, b),
                            v => v == null ? 0 : v.ToString(Formatting.None).GetHashCode(),
                            v => v == null ? null : (JObject)v.DeepClone()));
            });

            modelBuilder.Entity<DynamicEntityDefinition>(b => b.ToTable("DynamicEntityDefinition"));
            modelBuilder.Entity<Tenant>(b => b.ToTable("AbpTenants"));

            modelBuilder.Entity<DynamicEntityQuery>(b =>
            {
                b.HasNoKey();
                // A null view leaves the type mapped to no table or view, so its rows can come
                // only from SQL supplied with the query.
                b.ToView(null);
                b.Property(e => e.Document).HasColumnType("jsonb");
            });

            modelBuilder.Entity<DynamicEntityQueryCount>(b =>
            {
                b.HasNoKey();
                b.ToView(null);
            });

            // The tables keep times as timestamp without time zone.
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties())
                         .Where(p => p.ClrType == typeof(DateTime) || p.ClrType == typeof(DateTime?)))
            {
                property.SetColumnType("timestamp without time zone");
            }
        }
    }
}
