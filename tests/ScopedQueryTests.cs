/*
 * Integration tests that call the query managers through the shared "module" fixture, naming the
 * manager and method and passing the arguments as JSON. The helpers write tenants, organisation
 * units, memberships, shares and DynamicEntity rows straight through EF Core or raw SQL, so each
 * test builds its own data. The local CallAsync unwraps the returned page and checks that
 * TotalCount equals the item count before the tests compare names, order, tenant details and
 * resourceSource labels. Calls the managers should refuse are expected to throw
 * UserFriendlyException. A null tenant id makes the call as the host.
 */
using Abp.UI;
using Bpm.Configuration;
using Bpm.MultiTenancy;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    /// <summary>
    /// Tenant, organisation-unit, global and visibility queries, called as the example calls them.
    /// Each test makes its own definition (unique key), tenants, units and records.
    /// </summary>
    [Collection("module")]
    public class ScopedQueryTests(ModuleFixture fixture)
    {
        /// <summary>
        /// The smallest definition the tests need, with a single "name" input. Records read it back
        /// under the path "&lt;definition key&gt;.name".
        /// </summary>
        private const string Schema = """{ "components": [ { "type": "textfield", "key": "name", "label": "Name", "input": true } ] }""";

        /// <summary>
        /// The tests always read the stored key from definition.Key rather than using the literal
        /// "asset", because the class summary says each definition gets a unique key.
        /// </summary>
        private Task<DynamicEntityDefinition> DefinitionAsync() => fixture.AddDefinitionAsync("asset", Schema);

        /// <summary>
        /// Inserts a Tenant row through the host context and returns its id. A connection string
        /// gives the tenant its own database, as in the last test, and deleted makes it a
        /// soft-deleted tenant.
        /// </summary>
        private Task<int> TenantAsync(string? connectionString = null, bool deleted = false)
            => fixture.DbAsync(async db =>
            {
                // A random id, clear of the fixed tenant ids other tests use without a tenant row.
                var tenant = new Tenant { Id = Random.Shared.Next(1_000_000, int.MaxValue), ConnectionString = connectionString, IsDeleted = deleted };
                // Derives both names from the id, e.g. id 1234567 gives Name "T1234567" and
                // TenancyName "t1234567".
                tenant.Name = "T" + tenant.Id;
                tenant.TenancyName = tenant.Name.ToLowerInvariant();
                db.Tenants.Add(tenant);
                await db.SaveChangesAsync();
                return tenant.Id;
            });

        /// <summary>
        /// A record in the database of its tenant; document is JSON, or else the record's name.
        /// </summary>
        private Task<long> RecordAsync(int definitionId, int? tenantId, string document, long? unitId = null, string? scope = null, bool deleted = false)
            => fixture.DbAsync(async db =>
            {
                // A document starting with '{' is parsed as JSON; any other text becomes {"name":
                // text}, so "Desk" gives {"name":"Desk"}. CreationTime is local time, which a date
                // rule in GlobalResources compares against.
                var row = new DynamicEntity
                {
                    DynamicEntityDefinitionId = definitionId, TenantId = tenantId, OrganizationUnitId = unitId, IsDeleted = deleted,
                    Document = document.StartsWith('{') ? JObject.Parse(document) : new JObject { ["name"] = document },
                    CreationTime = DateTime.Now
                };
                // The row needs its database Id before Scope can be set, so it is saved here
                // first.
                db.DynamicEntities.Add(row);
                await db.SaveChangesAsync();
                // Scope is written with raw SQL keyed on row.Id. With a null scope the column
                // keeps whatever the insert gave it.
                if (scope != null)
                    await db.Database.ExecuteSqlRawAsync("""UPDATE "DynamicEntity" SET "Scope" = {0} WHERE "Id" = {1}""", scope, row.Id);
                return row.Id;
            }, tenantId);

        /// <summary>
        /// Runs raw SQL on the host context, with no tenant argument. EF Core turns the {0}, {1}
        /// placeholders into parameters.
        /// </summary>
        private Task SqlAsync(string sql, params object[] values) => fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(sql, values));

        /// <summary>
        /// A unit of the tenant, under parentId (0: a root unit) with the code parentCode.NNNNN.
        /// </summary>
        private async Task<(long Id, string Code)> UnitAsync(int tenantId, string code, long parentId = 0)
        {
            // NULLIF turns parentId 0 into NULL, so a root unit has no parent. The code also
            // serves as the display name. The returned column is aliased "Value" because EF Core's
            // SqlQueryRaw for a scalar type reads a column of that name.
            var ids = await fixture.DbAsync(db => db.Database.SqlQueryRaw<long>(
                """
                INSERT INTO "AbpOrganizationUnits" ("TenantId", "ParentId", "Code", "DisplayName")
                VALUES ({0}, NULLIF({1}, 0), {2}, {2}) RETURNING "Id" AS "Value"
                """, tenantId, parentId, code).ToListAsync());
            // The INSERT adds one row, so RETURNING gives a single id.
            return (ids[0], code);
        }

        /// <summary>
        /// Adds a user to a unit. The deleted flag lets a test check that a soft-deleted membership
        /// is ignored.
        /// </summary>
        private Task MemberAsync(int tenantId, long userId, long unitId, bool deleted = false)
            => SqlAsync("""INSERT INTO "AbpUserOrganizationUnits" ("TenantId", "UserId", "OrganizationUnitId", "IsDeleted") VALUES ({0}, {1}, {2}, {3})""",
                tenantId, userId, unitId, deleted);

        /// <summary>
        /// Converts the fixture's result to a JObject and asserts that TotalCount equals
        /// Items.Count. Every call through this helper is therefore expected to return its whole
        /// result on one page. The paging check in the last test calls fixture.CallAsync directly
        /// for that reason.
        /// </summary>
        private async Task<JArray> CallAsync(string manager, string method, string args, int? tenantId = null)
        {
            var result = await fixture.CallAsync(manager, method, args, tenantId);
            var page = JObject.FromObject(result!);
            var items = (JArray)page["Items"]!;
            Assert.Equal(items.Count, (int)page["TotalCount"]!);
            return items;
        }

        /// <summary>
        /// Reads a string at a JSON path from each item, e.g. "&lt;key&gt;.name" reads name under a
        /// property named after the definition key. A missing token gives null.
        /// </summary>
        private static List<string> Names(JArray items, string path) => items.Select(i => (string)i.SelectToken(path)!).ToList();

        /// <summary>
        /// Ordinal sorting lets a test compare sets of names where it does not check their order.
        /// </summary>
        private static List<string> Sorted(IEnumerable<string> names) => names.OrderBy(n => n, StringComparer.Ordinal).ToList();

        /// <summary>
        /// As host, expects live rows from the host (tenant Id 0, named "host") and from every
        /// tenant. The deleted "Old" row is left out. The same call made as a tenant must throw.
        /// </summary>
        [Fact]
        public async Task TenantResources_gives_the_host_every_tenants_rows_with_their_tenant_and_refuses_a_tenant()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            await RecordAsync(definition.Id, tenant, "Desk");
            await RecordAsync(definition.Id, null, "Printer");
            await RecordAsync(definition.Id, tenant, "Old", deleted: true);
            var tenantName = await fixture.DbAsync(db => db.Tenants.Where(t => t.Id == tenant).Select(t => t.Name).SingleAsync());
            var args = $$"""{ "Key": "{{definition.Key}}" }""";

            var items = await CallAsync("TenantResourceQueryManager", "TenantResources", args);

            // Printer was inserted after Desk and is expected first.
            Assert.Equal(["Printer", "Desk"], Names(items, $"{definition.Key}.name"));
            Assert.Equal(["host", tenantName], Names(items, "tenant.Name"));
            Assert.Equal([0, tenant], items.Select(i => (int)i["tenant"]!["Id"]!));
            await Assert.ThrowsAsync<UserFriendlyException>(() => fixture.CallAsync("TenantResourceQueryManager", "TenantResources", args, tenant));
        }

        /// <summary>
        /// Desk and Printer share the bought date, but Printer is a host row and Lamp belongs to a
        /// deleted tenant. Only Desk is expected to pass the date range, which leaves out Chair
        /// from 2019.
        /// </summary>
        [Fact]
        public async Task GlobalResources_gives_the_rows_of_live_tenants_with_their_tenant_and_reads_the_query_rules()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var deletedTenant = await TenantAsync(deleted: true);
            await RecordAsync(definition.Id, tenant, """{ "name": "Desk", "bought": "2024-03-01", "seen": "2024-03-05T09:30:00" }""");
            await RecordAsync(definition.Id, tenant, """{ "name": "Chair", "bought": "2019-03-01" }""");
            await RecordAsync(definition.Id, null, """{ "name": "Printer", "bought": "2024-03-01" }""");
            await RecordAsync(definition.Id, deletedTenant, """{ "name": "Lamp", "bought": "2024-03-01" }""");

            var items = await CallAsync("GlobalResourcesQueryManager", "GlobalResources", $$"""
                { "Key": "{{definition.Key}}", "Query": { "Glue": "and", "Rules": [ { "Field": "{{definition.Key}}.bought", "Type": "date",
                  "Condition": { "Type": "between", "Filter": { "start": "2024-01-01", "end": "2024-12-31" } } } ] } }
                """, tenant);

            var item = Assert.Single(items);
            Assert.Equal("Desk", (string?)item.SelectToken($"{definition.Key}.name"));
            Assert.Equal(tenant, (int)item["tenant"]!["Id"]!);
            // Adds one user named keeper<tenant> in the live tenant and one with the same name in
            // the deleted tenant. The "users u" key with an alias in the Filter must return only
            // the live tenant's user.
            await SqlAsync("""INSERT INTO "AbpUsers" ("TenantId", "UserName") VALUES ({0}, {1}), ({2}, {1})""", tenant, "keeper" + tenant, deletedTenant);
            var users = await CallAsync("GlobalResourcesQueryManager", "GlobalResources", $$"""{ "Key": "users u", "Filter": ["u.UserName", "=", "keeper{{tenant}}"] }""", tenant);
            Assert.Equal(tenant, (int)Assert.Single(users)["tenant"]!["Id"]!);

            var k = definition.Key;
            // Builds the arguments from the definition key plus a raw JSON fragment, always
            // calling as the tenant.
            Task<JArray> Global(string query) => CallAsync("GlobalResourcesQueryManager", "GlobalResources", $$"""{ "Key": "{{k}}", {{query}} }""", tenant);
            // Each rule set must keep Desk alone among the tenant's rows. The first uses Includes
            // on a field named without the key prefix. The second uses "not contains", which drops
            // Chair's 2019 date. The third and fourth use year ranges and equality, the fourth
            // also checking the year of creationTime. The fifth compares bought with the row's own
            // CreationTime taken as a date.
            foreach (var rules in new[]
            {
                """{ "Field": "bought", "Type": "date", "Includes": ["2024-03-01"] }""",
                $$"""{ "Field": "{{k}}.bought", "Type": "date", "Condition": { "Type": "not contains", "Filter": "2019-03-01" } }""",
                $$"""{ "Field": "{{k}}.bought", "Type": "year", "Condition": { "Type": "between", "Filter": { "start": 2020, "end": 2030 } } }""",
                $$"""{ "Field": "{{k}}.bought", "Type": "year", "Condition": { "Type": "equal", "Filter": 2024 } }, { "Field": "{{k}}.creationTime", "Type": "year", "Condition": { "Type": "equal", "Filter": {{DateTime.Now.Year}} } }""",
                $$"""{ "Field": "{{k}}.bought", "Type": "date", "Condition": { "Type": "greater", "Filter": "2020-01-01" } }, { "Field": "{{k}}.bought", "Type": "date", "Condition": { "Type": "less", "Field": "{{k}}.CreationTime date" } }""",
            })
            {
                Assert.Equal("Desk", (string?)Assert.Single(await Global($$""" "Query": { "Glue": "and", "Rules": [ {{rules}} ] } """)).SelectToken($"{k}.name"));
            }
            // The array form of Filter compares a full date-time. Only Desk has a "seen" value.
            Assert.Equal("Desk", (string?)Assert.Single(await Global($$""" "Filter": ["{{k}}.seen", "=", "2024-03-05T09:30:00"] """)).SelectToken($"{k}.name"));
            // An unknown condition type such as "resembles" must raise UserFriendlyException
            // rather than return rows.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Global($$""" "Query": { "Glue": "and", "Rules": [ { "Field": "{{k}}.name", "Type": "text", "Condition": { "Type": "resembles", "Filter": "Desk" } } ] } """));
        }

        /// <summary>
        /// Rows grouped by kind then name give (a, blue) 1, (a, red) 2 and (b, green) 1. Sorting by
        /// kind ascending, then count descending, gives red, blue, green. The group rows carry
        /// "name" at the top level.
        /// </summary>
        [Fact]
        public async Task Grouped_rows_sort_by_count_after_another_sort_key()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            foreach (var (kind, name) in new[] { ("a", "blue"), ("a", "red"), ("a", "red"), ("b", "green") })
                await RecordAsync(definition.Id, tenant, $$"""{ "kind": "{{kind}}", "name": "{{name}}" }""");
            var key = definition.Key;
            var args = $$"""
                { "Key": "{{key}}", "Group": [ { "Selector": "{{key}}.kind" }, { "Selector": "{{key}}.name" } ],
                  "Sort": [ { "Selector": "{{key}}.kind" }, { "Selector": "count", "Desc": true } ] }
                """;

            // The same grouping arguments go to all three managers. The first two are called as
            // host, and GetResourcesInOu is called as the tenant with no OuId.
            var byTenant = await CallAsync("TenantResourceQueryManager", "TenantResources", args);
            var global = await CallAsync("GlobalResourcesQueryManager", "GlobalResources", args);
            var inOu = await CallAsync("OrganizationResourceQueryManager", "GetResourcesInOu", args, tenant);

            foreach (var items in new[] { byTenant, global, inOu })
                Assert.Equal(["red", "blue", "green"], Names(items, "name"));
        }

        /// <summary>
        /// Units nest by code prefix: North ("00001.00001") sits under Sales ("00001"). The row
        /// with no unit and the row from another tenant must never appear.
        /// </summary>
        [Fact]
        public async Task GetResourcesInOu_takes_the_unit_alone_or_with_the_units_below_it()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var sales = await UnitAsync(tenant, "00001");
            var north = await UnitAsync(tenant, "00001.00001", sales.Id);
            var support = await UnitAsync(tenant, "00002");
            await RecordAsync(definition.Id, tenant, "Desk Sales", sales.Id);
            await RecordAsync(definition.Id, tenant, "Desk North", north.Id);
            await RecordAsync(definition.Id, tenant, "Desk Support", support.Id);
            await RecordAsync(definition.Id, tenant, "Desk");
            // The row uses the id tenant + 1, which has no tenant row, and the Sales unit id.
            // Leaving it out shows the unit filter also checks the tenant.
            await RecordAsync(definition.Id, tenant + 1, "Other tenant", sales.Id);

            // ReturnOu attaches the row's organizationUnit, whose code is checked below. Without
            // IncludeChildren, North's row is left out.
            var alone = await CallAsync("OrganizationResourceQueryManager", "GetResourcesInOu",
                $$"""{ "Key": "{{definition.Key}}", "OuId": {{sales.Id}}, "ReturnOu": true }""", tenant);
            var withChildren = await CallAsync("OrganizationResourceQueryManager", "GetResourcesInOu",
                $$"""{ "Key": "{{definition.Key}}", "OuId": {{sales.Id}}, "IncludeChildren": true }""", tenant);

            var row = Assert.Single(alone);
            Assert.Equal("Desk Sales", (string?)row.SelectToken($"{definition.Key}.name"));
            Assert.Equal("00001", (string?)row.SelectToken("organizationUnit.code"));
            Assert.Equal(["Desk North", "Desk Sales"], Sorted(Names(withChildren, $"{definition.Key}.name")));
        }

        /// <summary>
        /// The user is a live member of North, a deleted member of Support and a member of a unit
        /// in another tenant. Only North's row is expected. The parent unit Sales is not, so
        /// membership does not reach up the tree.
        /// </summary>
        [Fact]
        public async Task GetResourcesForUserAsync_takes_the_units_the_user_is_a_live_member_of_in_the_tenant()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var other = await TenantAsync();
            // A large random user id keeps membership rows from different test runs apart.
            var user = Random.Shared.NextInt64(1_000_000, long.MaxValue);
            var sales = await UnitAsync(tenant, "00001");
            var north = await UnitAsync(tenant, "00001.00001", sales.Id);
            var support = await UnitAsync(tenant, "00002");
            var abroad = await UnitAsync(other, "00001");
            await MemberAsync(tenant, user, north.Id);
            await MemberAsync(tenant, user, support.Id, deleted: true);
            await MemberAsync(other, user, abroad.Id);
            await RecordAsync(definition.Id, tenant, "Desk Sales", sales.Id);
            await RecordAsync(definition.Id, tenant, "Desk North", north.Id);
            await RecordAsync(definition.Id, tenant, "Desk Support", support.Id);
            await RecordAsync(definition.Id, tenant, "Desk Abroad", abroad.Id);

            // The arguments are a JSON array: the input object first, then the user id.
            var items = await CallAsync("OrganizationResourceQueryManager", "GetResourcesForUserAsync",
                $$"""[ { "Key": "{{definition.Key}}" }, {{user}} ]""", tenant);

            Assert.Equal(["Desk North"], Names(items, $"{definition.Key}.name"));
        }

        /// <summary>
        /// The user belongs to Support while OuId names Sales, and only Support's row is expected.
        /// Without a user or OuId, all the tenant's live rows are returned, with or without a unit.
        /// The deleted row and the host row are not.
        /// </summary>
        [Fact]
        public async Task ResourcesWithOuScope_puts_the_users_units_before_the_unit_and_without_either_keeps_the_tenants_rows()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var user = Random.Shared.NextInt64(1_000_000, long.MaxValue);
            var sales = await UnitAsync(tenant, "00001");
            var support = await UnitAsync(tenant, "00002");
            await MemberAsync(tenant, user, support.Id);
            await RecordAsync(definition.Id, tenant, "Desk Sales", sales.Id);
            await RecordAsync(definition.Id, tenant, "Desk Support", support.Id);
            await RecordAsync(definition.Id, tenant, "Desk");
            await RecordAsync(definition.Id, tenant, "Old", deleted: true);
            await RecordAsync(definition.Id, null, "Host desk");

            var forUser = await CallAsync("OrganizationResourceQueryManager", "ResourcesWithOuScope",
                $$"""[ { "Key": "{{definition.Key}}", "OuId": {{sales.Id}} }, {{user}} ]""", tenant);
            var unscoped = await CallAsync("OrganizationResourceQueryManager", "ResourcesWithOuScope",
                $$"""[ { "Key": "{{definition.Key}}" } ]""", tenant);

            Assert.Equal(["Desk Support"], Names(forUser, $"{definition.Key}.name"));
            Assert.Equal(["Desk", "Desk Sales", "Desk Support"], Sorted(Names(unscoped, $"{definition.Key}.name")));
        }

        /// <summary>
        /// Rows are inserted as Desk, Projector, Server room, Trailer, and results are expected in
        /// descending id order. A tenant sees the row shared with it, System, Global and its own
        /// rows, but not the owner's unshared row. The host sees only System and Global.
        /// </summary>
        [Fact]
        public async Task ResourcesWithVisibility_gives_a_tenant_its_own_global_system_and_shared_rows_and_the_host_global_and_system()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var owner = await TenantAsync();
            var desk = await RecordAsync(definition.Id, tenant, "Desk");
            var projector = await RecordAsync(definition.Id, null, "Projector", scope: "Global");
            var serverRoom = await RecordAsync(definition.Id, null, "Server room", scope: "System");
            var trailer = await RecordAsync(definition.Id, owner, "Trailer", scope: "Shared");
            await RecordAsync(definition.Id, owner, "Owner's own");
            // Shares Trailer with the calling tenant. The unshared row of the owning tenant stays
            // hidden.
            await SqlAsync("""INSERT INTO "DynamicEntityShareTenant" ("DynamicEntityId", "SharedTenantId") VALUES ({0}, {1})""", trailer, tenant);
            var args = $$"""{ "Key": "{{definition.Key}}" }""";

            var forTenant = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", args, tenant);
            var forHost = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", args);

            Assert.Equal([trailer, serverRoom, projector, desk], forTenant.Select(i => (long)i["id"]!));
            Assert.Equal(["SharedWithMe", "System", "Global", "Tenant"], Names(forTenant, "resourceSource"));
            // Visibility results wrap the record under "document", unlike the other managers' rows
            // keyed by the definition key.
            Assert.Equal("Desk", (string?)forTenant[3].SelectToken("document.name"));
            Assert.Equal([serverRoom, projector], forHost.Select(i => (long)i["id"]!));
        }

        /// <summary>
        /// Fax is hidden. Scanner is replaced by My scanner, and Printer has a Replace override. My
        /// phone names Phone as its sourceGlobalEntityId, so Phone is left out as well. Of the host
        /// rows, only Projector stays.
        /// </summary>
        [Fact]
        public async Task Tenant_preferences_and_overrides_take_host_rows_out_unless_asked_to_keep_them()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var fax = await RecordAsync(definition.Id, null, "Fax", scope: "Global");
            var printer = await RecordAsync(definition.Id, null, "Printer", scope: "Global");
            var scanner = await RecordAsync(definition.Id, null, "Scanner", scope: "Global");
            var phone = await RecordAsync(definition.Id, null, "Phone", scope: "Global");
            await RecordAsync(definition.Id, null, "Projector", scope: "Global");
            var myScanner = await RecordAsync(definition.Id, tenant, "My scanner");
            await RecordAsync(definition.Id, tenant, $$"""{ "name": "My phone", "sourceGlobalEntityId": "{{phone}}" }""");
            await SqlAsync("""
                INSERT INTO "DynamicEntityTenantPreference" ("TenantId", "DynamicEntityId", "PreferenceType", "ReplacementDynamicEntityId")
                VALUES ({0}, {1}, 'HideResource', NULL), ({0}, {2}, 'ReplaceResource', {3});
                INSERT INTO "DynamicEntityResourceOverride" ("TenantId", "SourceDynamicEntityId", "OverrideMode") VALUES ({0}, {4}, 'Replace');
                """, tenant, fax, scanner, myScanner, printer);
            var key = definition.Key;

            // IncludeHidden is expected to bring back Fax alone. IncludeReplaced is expected to
            // bring back Phone, Printer and Scanner, but not Fax.
            var respected = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", $$"""{ "Key": "{{key}}" }""", tenant);
            var withHidden = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility",
                $$"""{ "Key": "{{key}}", "IncludeHidden": true }""", tenant);
            var withReplaced = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility",
                $$"""{ "Key": "{{key}}", "IncludeReplaced": true }""", tenant);
            // Inserted after the first three calls so it cannot affect them. It names the resource
            // by key and must drop every host row.
            await SqlAsync("""INSERT INTO "DynamicEntityTenantPreference" ("TenantId", "ResourceKey", "PreferenceType") VALUES ({0}, {1}, 'UseCustomOnlyByKey')""", tenant, key);
            var customOnly = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", $$"""{ "Key": "{{key}}" }""", tenant);

            Assert.Equal(["My phone", "My scanner", "Projector"], Sorted(Names(respected, "document.name")));
            Assert.Equal(["Fax", "My phone", "My scanner", "Projector"], Sorted(Names(withHidden, "document.name")));
            Assert.Equal(["My phone", "My scanner", "Phone", "Printer", "Projector", "Scanner"], Sorted(Names(withReplaced, "document.name")));
            Assert.Equal(["My phone", "My scanner"], Sorted(Names(customOnly, "document.name")));
        }

        /// <summary>
        /// Five rows owned by one tenant. Shared has a live share with the caller that expires
        /// tomorrow and allows override. Expired's share has passed, Withdrawn's share is deleted
        /// and Elsewhere is shared only with its owner. Unshared has no share. Shared is also
        /// shared with its owner.
        /// </summary>
        [Fact]
        public async Task Shared_rows_need_a_live_share_with_the_caller_and_show_once_to_their_owner()
        {
            var definition = await DefinitionAsync();
            var tenant = await TenantAsync();
            var owner = await TenantAsync();
            var rows = new Dictionary<string, long>();
            foreach (var name in new[] { "Shared", "Expired", "Withdrawn", "Elsewhere", "Unshared" })
                rows[name] = await RecordAsync(definition.Id, owner, name, scope: "Shared");
            await SqlAsync("""
                INSERT INTO "DynamicEntityShareTenant" ("DynamicEntityId", "SharedTenantId", "ExpiresAt", "IsDeleted", "CanOverride") VALUES
                    ({0}, {4}, now() + interval '1 day', false, true), ({1}, {4}, now() - interval '1 day', false, false),
                    ({2}, {4}, NULL, true, false), ({3}, {5}, NULL, false, false), ({0}, {5}, NULL, false, false)
                """, rows["Shared"], rows["Expired"], rows["Withdrawn"], rows["Elsewhere"], tenant, owner);
            var args = $$"""{ "Key": "{{definition.Key}}", "VisibilityMode": "TenantShared" }""";

            // The caller must get only Shared, with canOverride read from its share. The owner
            // must get each of its five rows once, in descending id order, all labelled
            // TenantSharedOwner, even though Shared also has a share row naming the owner.
            var forTenant = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", args, tenant);
            var forOwner = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", args, owner);

            var shared = Assert.Single(forTenant);
            Assert.Equal("Shared", (string?)shared.SelectToken("document.name"));
            Assert.True((bool)shared["canOverride"]!);
            Assert.Equal(rows.Values.OrderByDescending(id => id), forOwner.Select(i => (long)i["id"]!));
            Assert.All(forOwner, i => Assert.Equal("TenantSharedOwner", (string?)i["resourceSource"]));
        }

        /// <summary>
        /// The tenant's database takes the Default connection string with "_tenant" added to the
        /// database name. The definition must exist there under the same key, and its id is read
        /// from that database for the Laptop record.
        /// </summary>
        [Fact]
        public async Task A_tenant_with_its_own_database_is_read_in_two_passes_and_merged()
        {
            var definition = await DefinitionAsync();
            var configuration = fixture.Ioc.Resolve<IAppConfigurationAccessor>().Configuration;
            var ownDatabase = new NpgsqlConnectionStringBuilder(configuration.GetConnectionString("Default"));
            ownDatabase.Database += "_tenant";
            var tenant = await TenantAsync(ownDatabase.ConnectionString);
            await fixture.DbAsync(db =>
            {
                db.DynamicEntityDefinitions.Add(new DynamicEntityDefinition { Key = definition.Key, JsonDefinition = Schema });
                return db.SaveChangesAsync();
            }, tenant);
            var laptop = await RecordAsync(await fixture.DbAsync(db => db.DynamicEntityDefinitions
                .Where(d => d.Key == definition.Key).Select(d => d.Id).SingleAsync(), tenant), tenant, "Laptop");
            var projector = await RecordAsync(definition.Id, null, "Projector", scope: "Global");
            var serverRoom = await RecordAsync(definition.Id, null, "Server room", scope: "System");
            // The Laptop row is written to the tenant's database, so the host database is expected
            // to hold no row for this tenant.
            var inHostDatabase = await fixture.DbAsync(db => db.DynamicEntities.AnyAsync(e => e.TenantId == tenant));

            var items = await CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility", $$"""{ "Key": "{{definition.Key}}" }""", tenant);
            // Called through the fixture directly because this page holds one item while
            // TotalCount is 3.
            var page = JObject.FromObject((await fixture.CallAsync("ResourceVisibilityQueryManager", "ResourcesWithVisibility",
                $$"""{ "Key": "{{definition.Key}}", "Skip": 2, "Take": 1 }""", tenant))!);

            Assert.False(inHostDatabase);
            Assert.Equal(["Laptop", "Projector", "Server room"], Sorted(Names(items, "document.name")));
            // Rows from both databases are expected in one descending id order.
            Assert.Equal(items.Select(i => (long)i["id"]!).OrderByDescending(id => id), items.Select(i => (long)i["id"]!));
            // Skip 2 and Take 1 must give the third item of the merged list and a total of 3, so
            // paging applies after the two reads are merged.
            Assert.Equal(3, (int)page["TotalCount"]!);
            Assert.Equal((long)items[2]["id"]!, (long)page["Items"]![0]!["id"]!);
        }
    }
}
