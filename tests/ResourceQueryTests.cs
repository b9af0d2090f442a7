/*
 * Calls ResourceQueryManager methods by name through fixture.CallAsync with JSON input, as tenant
 * 11 and user 1, against customer and order records inserted directly with SQL. The seed runs once
 * and its task is kept in a static field, so every test in the class shares the same rows, while
 * fresh definition keys keep rows from earlier runs out. The tests cover column selection, joins,
 * sorting, paging, filters, grouping and summaries, keyset paging, catalog tables such as users,
 * counts, header-filter values, index DDL, query-string parsing, missing lookup values and
 * soft-deleted records.
 */
using Bpm.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("module")]
    public class ResourceQueryTests(ModuleFixture fixture)
    {
        private const int Tenant = 11;
        /// <summary>
        /// Static because xUnit builds a new class instance for each test; without it every test
        /// would seed its own rows.
        /// </summary>
        private static Task<(string Customers, string Orders)>? _data;

        /// <summary>
        /// Two customers and five orders of tenant 11 (one order soft-deleted), and three orders of
        /// tenant 12, under fresh definition keys.
        /// </summary>
        private Task<(string Customers, string Orders)> DataAsync() => _data ??= SeedAsync();

        private async Task<(string, string)> SeedAsync()
        {
            var customers = await fixture.AddDefinitionAsync("customer", """{ "components": [ { "type": "textfield", "key": "name" }, { "type": "textfield", "key": "city" } ] }""");
            var orders = await fixture.AddDefinitionAsync("order", """
                { "components": [ { "type": "number", "key": "customerId" }, { "type": "number", "key": "amount" },
                                  { "type": "datetime", "key": "placed" }, { "type": "textfield", "key": "status" } ] }
                """);
            await fixture.DbAsync(async db =>
            {
                // Inserts with raw SQL, casting the document to jsonb; AsAsyncEnumerable makes
                // FirstAsync run on the client, since EF Core cannot compose a query around an
                // INSERT statement.
                async Task<long> Add(BpmDbContext context, int definition, string document, int tenant = Tenant, bool deleted = false)
                    => await context.Database.SqlQueryRaw<long>(
                        "INSERT INTO \"DynamicEntity\" (\"TenantId\", \"DynamicEntityDefinitionId\", \"Document\", \"IsDeleted\") VALUES ({0}, {1}, {2}::jsonb, {3}) RETURNING \"Id\" AS \"Value\"",
                        tenant, definition, document, deleted).AsAsyncEnumerable().FirstAsync();
                // The first customer carries fields the definition does not declare, including a
                // key containing a quote, for the column test.
                var ada = await Add(db, customers.Id, """{ "name": "Ada", "city": "London", "country": "UK", "nick'name": "Addie" }""");
                var bob = await Add(db, customers.Id, """{ "name": "Bob", "city": "Paris" }""");
                // Four live orders of tenant 11: amounts 10 (open), 20 (closed), 30 (open) and
                // 40.5 (open), the first two for the first customer and the rest for the second.
                await Add(db, orders.Id, $$"""{ "customerId": {{ada}}, "amount": 10, "placed": "2024-01-05T10:00:00", "status": "open" }""");
                await Add(db, orders.Id, $$"""{ "customerId": {{ada}}, "amount": 20, "placed": "2024-02-05T10:00:00", "status": "closed" }""");
                await Add(db, orders.Id, $$"""{ "customerId": {{bob}}, "amount": 30, "placed": "2024-02-20T10:00:00", "status": "open" }""");
                await Add(db, orders.Id, $$"""{ "customerId": {{bob}}, "amount": 40.5, "placed": "2024-03-01T10:00:00", "status": "open" }""");
                // Soft-deleted order of 1000 with no placed date; only the deleted-records test
                // should ever see it.
                await Add(db, orders.Id, $$"""{ "customerId": {{bob}}, "amount": 1000, "status": "open" }""", deleted: true);
                // Three orders of tenant 12 with amounts 500, 1.5 and 1.12; the LoadData test
                // reads their minimum.
                await Add(db, orders.Id, """{ "customerId": 1, "amount": 500, "status": "open" }""", tenant: Tenant + 1);
                await Add(db, orders.Id, """{ "customerId": 2, "amount": 1.5, "status": "open" }""", tenant: Tenant + 1);
                await Add(db, orders.Id, """{ "customerId": 3, "amount": 1.12, "status": "open" }""", tenant: Tenant + 1);
                return true;
            });
            return (customers.Key, orders.Key);
        }

        /// <summary>
        /// Converts whatever the manager returns into a JObject so tests can index into it.
        /// </summary>
        private async Task<JObject> CallAsync(string method, string input)
            => JObject.FromObject((await fixture.CallAsync("ResourceQueryManager", method, input, Tenant, 1))!);

        private static decimal[] Amounts(JObject page) => page["Items"]!.Select(i => (decimal)i["amount"]!).ToArray();

        [Fact]
        public async Task Resources_returns_columns_of_joined_records_sorted_and_paged()
        {
            var (customers, orders) = await DataAsync();

            // Amounts sorted descending are 40.5, 30, 20, 10; skipping 1 and taking 2 gives 30 and
            // 20, each joined from customerId (read as a number) to its customer's Id.
            var page = await CallAsync("Resources", $$"""
                { "key": "{{orders}} o", "columns": ["o.amount", "c.name"], "skip": 1, "take": 2,
                  "joins": [ { "sid": "{{orders}} o", "tid": "{{customers}} c", "sf": "customerId number", "tf": "Id" } ],
                  "sort": [ { "selector": "o.amount", "desc": true } ] }
                """);

            // TotalCount counts all 4 live orders of the tenant before paging, leaving out the
            // deleted one and tenant 12's.
            Assert.Equal(4, (int)page["TotalCount"]!);
            Assert.Equal(new[] { 30m, 20m }, Amounts(page));
            Assert.Equal(new[] { "Bob", "Ada" }, page["Items"]!.Select(i => (string)i["name"]!));

            // Columns the definition does not declare, including one whose name contains a quote,
            // are still read from the document.
            var country = await CallAsync("Resources", $$"""{ "key": "{{customers}}", "columns": ["name", "country", "nick'name"], "sort": [ { "selector": "name" } ] }""");
            // Aggregate columns accept lower-case function names and come back under keys such as
            // max_o_amount; the datetime suffix formats the maximum placed date as text to the
            // minute, as asserted below.
            var totals = (await CallAsync("Resources", $$"""{ "key": "{{orders}} o", "columns": ["MAX o.amount", "max o.placed datetime", "min o.creationTime datetime"] }"""))["Items"]![0]!;
            // "AS total" renames the output key.
            var named = await CallAsync("Resources", $$"""{ "key": "{{orders}} o", "columns": ["o.amount AS total"], "sort": [ { "selector": "o.amount" } ] }""");
            Assert.Equal(10m, (decimal)named["Items"]![0]!["total"]!);
            Assert.Equal("UK", (string?)country["Items"]![0]!["country"]);
            Assert.Equal("Addie", (string?)country["Items"]![0]!["nick'name"]);
            Assert.Equal(40.5m, (decimal)totals["max_o_amount"]!);
            Assert.Equal("2024-03-01 10:00", (string?)totals["max_o_placed"]);
            Assert.NotEqual(JTokenType.Null, totals["min_o_creationTime"]!.Type);
        }

        [Fact]
        public async Task Filters_rules_and_search_narrow_the_rows()
        {
            var (_, orders) = await DataAsync();
            Task<JObject> Query(string extra) => CallAsync("Resources", $$"""{ "key": "{{orders}} o", "columns": ["o.amount"], "sort": [ { "selector": "o.amount" } ], {{extra}} }""");

            // Over 15 and open leaves 30 and 40.5; below 15 or closed leaves 10 and 20.
            Assert.Equal(new[] { 30m, 40.5m }, Amounts(await Query("""  "filter": [["o.amount", ">", 15], "and", ["o.status", "=", "open"]] """)));
            Assert.Equal(new[] { 10m, 20m }, Amounts(await Query("""  "filter": [["o.amount", "<", 15], "or", ["o.status", "=", "closed"]] """)));
            // The date given as a string is compared as a date, keeping the three orders placed
            // after it.
            Assert.Equal(new[] { 20m, 30m, 40.5m }, Amounts(await Query("""  "filter": ["o.placed", ">=", "2024-02-01"] """)));
            Assert.Equal(new[] { 20m }, Amounts(await Query("""  "query": { "glue": "and", "rules": [ { "field": "o.status", "type": "text", "condition": { "type": "equal", "filter": "closed" } } ] } """)));
            // "LOS" matches "closed", so the search is a case-insensitive substring match.
            Assert.Equal(new[] { 20m }, Amounts(await Query("""  "searchExpr": ["o.status"], "searchValue": "LOS" """)));
            Assert.Equal(new[] { 20m }, Amounts(await Query("""  "filter": ["o.status", "is", "closed"] """)));
        }

        [Fact]
        public async Task Groups_carry_counts_and_summaries_and_sort_by_count_after_another_sort()
        {
            var (_, orders) = await DataAsync();

            // Groups by status with summed amounts; sorting status descending puts open (3 orders,
            // 10 + 30 + 40.5 = 80.5) before closed (1 order), and the later count sort does not
            // change that order.
            var page = await CallAsync("Resources", $$"""
                { "key": "{{orders}} o", "group": [ { "selector": "o.status" } ], "groupSummary": [ { "selector": "o.amount", "summaryType": "sum" } ],
                  "sort": [ { "selector": "o.status", "desc": true }, { "selector": "count", "desc": true } ] }
                """);

            var groups = page["Items"]!.ToArray();
            Assert.Equal(new[] { "open", "closed" }, groups.Select(g => (string)g["status"]!));
            Assert.Equal(new[] { 3, 1 }, groups.Select(g => (int)g["__dx_group_count"]!));
            Assert.Equal(80.5m, (decimal)groups[0]["__gs_0"]!);
            // "count" works as a column and as a filter field; it counts the 4 live orders.
            var counted = await CallAsync("Resources", $$"""{ "key": "{{orders}} o", "columns": ["count"], "filter": ["count", "isnotblank"] }""");
            Assert.Equal(4, (int)counted["Items"]![0]!["count"]!);
        }

        [Fact]
        public async Task Keyset_paging_continues_below_the_last_id()
        {
            var (_, orders) = await DataAsync();
            // With no sort the newest id comes first, so the first page holds the 40.5 and 30
            // orders and lastId is that of the 30 order.
            var first = await CallAsync("Resources", $$"""{ "key": "{{orders}} o", "take": 2 }""");
            var lastId = (long)first["Items"]!.Last()["o"]!["id"]!;

            var next = await CallAsync("Resources", $$"""{ "key": "{{orders}} o", "take": 2, "userData": { "useKeyset": true, "lastId": {{lastId}} } }""");

            // Keyset paging returns the next two ids below lastId, the 20 and 10 orders, while
            // TotalCount still covers all 4.
            Assert.Equal(new[] { 20m, 10m }, next["Items"]!.Select(i => (decimal)i["o"]!["amount"]!));
            Assert.Equal(4, (int)next["TotalCount"]!);
            // Skipping 10001 rows under a sort returns nothing; lastId without useKeyset does not
            // switch to keyset paging.
            var farSorted = await CallAsync("Resources", $$"""{ "key": "{{orders}} o", "skip": 10001, "sort": [ { "selector": "o.amount" } ], "userData": { "lastId": {{lastId}} } }""");
            Assert.Empty(farSorted["Items"]!);
        }

        [Fact]
        public async Task Catalog_tables_are_read_as_resources()
        {
            // One user each for tenants 21 and 22.
            await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(
                "INSERT INTO \"AbpUsers\" (\"TenantId\", \"UserName\", \"Name\", \"EmailAddress\") VALUES (21, 'cy', 'Cy', 'cy@example.com'), (22, 'di', 'Di', 'di@example.com')"));

            // Under tenant 21 only that tenant's user is read, and output keys are the camel-case
            // column names.
            var page = JObject.FromObject((await fixture.CallAsync("ResourceQueryManager", "Resources", """{ "key": "users u", "columns": ["u.name", "u.emailAddress"] }""", 21, 1))!);

            Assert.Equal(1, (int)page["TotalCount"]!);
            Assert.Equal("cy@example.com", (string?)page["Items"]![0]!["emailAddress"]);

            var cards = await fixture.AddDefinitionAsync("card", """{ "components": [] }""");
            // Adds one card per tenant, 21 and 22, both pointing at the same user; only tenant
            // 21's card may come back through the join.
            await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(
                "INSERT INTO \"DynamicEntity\" (\"TenantId\", \"DynamicEntityDefinitionId\", \"Document\") SELECT t, {0}, jsonb_build_object('title', 'Card ' || t, 'userId', u.\"Id\") FROM \"AbpUsers\" u, (VALUES (21), (22)) v(t) WHERE u.\"UserName\" = 'cy'",
                cards.Id));
            var joined = JObject.FromObject((await fixture.CallAsync("ResourceQueryManager", "Resources", $$"""
                { "key": "users u", "columns": ["u.name", "c.title"], "joins": [ { "sid": "users u", "tid": "{{cards.Key}} c", "sf": "Id", "tf": "userId" } ] }
                """, 21, 1))!);
            Assert.Equal(new[] { "Card 21" }, joined["Items"]!.Select(i => (string)i["title"]!));
        }

        [Fact]
        public async Task ResourcesCount_counts_with_the_same_filters()
        {
            var (_, orders) = await DataAsync();

            // Three open orders; the deleted open order is not counted.
            var count = await fixture.CallAsync("ResourceQueryManager", "ResourcesCount", $$"""{ "key": "{{orders}} o", "filter": ["o.status", "=", "open"] }""", Tenant, 1);

            Assert.Equal(3, count);
        }

        [Fact]
        public async Task LoadData_totals_cover_every_filtered_row_and_groups_nest()
        {
            var (_, orders) = await DataAsync();

            // The summaries cover every open order, not only the one row taken: sum 10 + 30 + 40.5
            // = 80.5, maximum 40.5, count 3.
            var totals = await CallAsync("LoadData", $$"""
                { "key": "{{orders}}", "take": 1, "filter": ["status", "=", "open"],
                  "totalSummary": [ { "selector": "amount", "summaryType": "sum" }, { "selector": "amount", "summaryType": "max" }, { "selector": "amount", "summaryType": "count" } ] }
                """);
            // Collapsed grouping returns the two status groups, keys in ascending order.
            var grouped = await CallAsync("LoadData", $$"""{ "key": "{{orders}} o", "group": [ { "selector": "o.status", "isExpanded": false } ] }""");
            // Skipping past 10000 rows makes the response suggest keyset paging in userData.
            var far = await CallAsync("LoadData", $$"""{ "key": "{{orders}}", "skip": 10001, "take": 1 }""");
            // Runs as tenant 12, where all three orders are open, so the only top group's minimum
            // is 1.12 of amounts 500, 1.5 and 1.12.
            var minimum = JObject.FromObject((await fixture.CallAsync("ResourceQueryManager", "LoadData", $$"""
                { "key": "{{orders}} o", "group": [ { "selector": "o.status" }, { "selector": "o.customerId" } ],
                  "groupSummary": [ { "selector": "o.amount", "summaryType": "min" } ] }
                """, Tenant + 1, 1))!);

            Assert.Equal(new[] { 80.5m, 40.5m, 3m }, totals["summary"]!.Select(v => (decimal)v));
            Assert.Equal(3, (int)totals["totalCount"]!);
            Assert.Single(totals["data"]!);
            Assert.Equal(2, (int)grouped["groupCount"]!);
            Assert.Equal(new[] { "closed", "open" }, grouped["data"]!.Select(g => (string)g["key"]!));
            Assert.True((bool)far["userData"]!["suggestedUseKeyset"]!);
            Assert.Equal(1.12m, (decimal)minimum["data"]![0]!["summary"]![0]!);
        }

        [Fact]
        public async Task LoadHeaderFilterValues_lists_distinct_values_in_order()
        {
            var (_, orders) = await DataAsync();

            // Distinct statuses come back in ascending order; searchValue "op" keeps only "open".
            var all = await fixture.CallAsync("ResourceQueryManager", "LoadHeaderFilterValues", $$"""{ "key": "{{orders}}", "selector": "status" }""", Tenant, 1);
            var searched = await fixture.CallAsync("ResourceQueryManager", "LoadHeaderFilterValues", $$"""{ "key": "{{orders}}", "selector": "status", "searchValue": "op" }""", Tenant, 1);

            Assert.Equal(new[] { "closed", "open" }, ((List<InputDto.HeaderFilterValueDto>)all!).Select(v => v.Text));
            Assert.Equal(new[] { "open" }, ((List<InputDto.HeaderFilterValueDto>)searched!).Select(v => v.Text));
        }

        [Fact]
        public async Task GetIndexRecommendations_gives_index_ddl_for_the_definition()
        {
            var invoices = await fixture.AddDefinitionAsync("invoice", """
                { "components": [ { "type": "number", "key": "amount" }, { "type": "textfield", "key": "status" }, { "type": "checkbox", "key": "paid" },
                                  { "type": "date", "key": "dueOn" }, { "type": "datetime", "key": "issuedOn" } ] }
                """);

            // The same DDL must come back whether definitions are named by key or given by id.
            var byKey = (List<string>)(await fixture.CallAsync("ResourceQueryManager", "GetIndexRecommendations", $"[\"{invoices.Key}\"]", Tenant, 1))!;
            var byInput = (List<string>)(await fixture.CallAsync("ResourceQueryManager", "GetIndexRecommendations", $$"""[ { "definitionId": {{invoices.Id}} } ]""", Tenant, 1))!;

            Assert.Equal(byKey, byInput);
            // Numeric fields get an expression index cast to numeric, text fields a trigram GIN
            // index, and datetime fields a plain expression index.
            Assert.Contains(byKey, ddl => ddl.Contains("((\"Document\"->>'amount')::numeric)"));
            Assert.Contains(byKey, ddl => ddl.Contains("USING gin ((\"Document\"->>'status') gin_trgm_ops)"));
            Assert.Contains(byKey, ddl => ddl.Contains("ON \"DynamicEntity\" ((\"Document\"->>'issuedOn'))"));
            // Running each statement checks the DDL is valid in PostgreSQL; the trigram index
            // needs the pg_trgm extension in the database.
            foreach (var ddl in byKey)
            {
                await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(ddl));
            }
        }

        [Fact]
        public async Task GetResources_reads_the_query_string_and_users_with_roles()
        {
            var (_, orders) = await DataAsync();
            // Three users of tenant 11 with fixed ids, one role, and the second user placed in
            // that role.
            await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync("""
                INSERT INTO "AbpUsers" ("Id", "TenantId", "UserName", "Name") VALUES (9101, 11, 'eve', 'Eve'), (9102, 11, 'fay', 'Fay'), (9103, 11, 'gus', 'Gus Lee');
                INSERT INTO "AbpRoles" ("Id", "TenantId", "Name", "DisplayName") VALUES (9101, 11, 'Admin', 'Admin');
                INSERT INTO "AbpUserRoles" ("TenantId", "UserId", "RoleId") VALUES (11, 9102, 9101);
                """));
            // JObject.FromObject escapes the query string into valid JSON; each result holds its
            // document under "data".
            async Task<List<JObject>> Get(string id, string query) => (List<JObject>)(await fixture.CallAsync("ResourceQueryManager", "GetResources",
                JObject.FromObject(new { id, queryString = query }).ToString(), Tenant, 1))!;

            // A "__gt" suffix on the field name means greater than; results come newest first.
            Assert.Equal(new[] { 40.5m, 30m, 20m }, (await Get(orders, "amount__gt=15")).Select(r => (decimal)r["data"]!["amount"]!));
            Assert.Equal(new[] { 40.5m, 30m }, (await Get(orders, """filter=[["amount",">",15],"and",["status","=","open"]]""")).Select(r => (decimal)r["data"]!["amount"]!));
            Assert.Equal("Eve", (string?)(await Get("users", "Name=Eve")).Single()["data"]!["name"]);
            // "role" selects users holding the named role, here only the second user.
            Assert.Equal("Fay", (string?)(await Get("users", "role=Admin")).Single()["data"]!["name"]);
            // "%20" is decoded to a space before matching the name.
            Assert.Equal("Gus Lee", (string?)(await Get("users", "Name=Gus%20Lee")).Single()["data"]!["name"]);
            // An empty value for amount adds no condition, so only status=open applies: 40.5, 30
            // and 10.
            Assert.Equal(new[] { 40.5m, 30m, 10m }, (await Get(orders, "status=open&amount=")).Select(r => (decimal)r["data"]!["amount"]!));
            // "%2C" decodes to a comma separating the "__in" values, matching all 4 orders.
            Assert.Equal(4, (await Get(orders, "status__in=open%2Cclosed")).Count);
            // A non-numeric value for a numeric comparison yields an empty list rather than an
            // error.
            Assert.Empty(await Get(orders, "amount__gt=abc"));
        }

        [Fact]
        public async Task GetResourcesNonExist_names_lookup_values_without_a_record()
        {
            var (_, orders) = await DataAsync();

            // "missing" is the only lookup value no order has as its status.
            var result = (GetResourcesNonExistOutput)(await fixture.CallAsync("ResourceQueryManager", "GetResourcesNonExist",
                $$"""{ "key": "{{orders}}", "lookupField": "status", "lookupValues": ["open", "missing"] }""", Tenant, 1))!;

            Assert.Equal(new[] { "missing" }, result.ResourcesNonExist);
        }

        [Fact]
        public async Task DeletedResources_pages_the_soft_deleted_records()
        {
            var (_, orders) = await DataAsync();

            // Only the soft-deleted order of 1000 appears, with its document keyed under the alias
            // "o".
            var page = (Abp.Application.Services.Dto.PagedResultDto<Bpm.Resource.DynamicEntityQuery>)(await fixture.CallAsync("ResourceQueryManager", "DeletedResources", $$"""{ "key": "{{orders}} o" }""", Tenant, 1))!;

            Assert.Equal(1000m, (decimal)page.Items.Single().DocumentObject["o"]!["amount"]!);
        }
    }
}
