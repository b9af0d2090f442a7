/*
 * Seeds a small workflow data set with raw SQL and checks the app, task and activity query
 * managers, which are called by name through the shared fixture with JSON-serialized inputs. Every
 * test first calls SeedAsync, which draws fresh app codes and an id base, and then filters by
 * those codes. This keeps its rows apart from those of other tests or runs. The expected values in
 * the assertions follow from the seeded rows described on Seed.
 */
using Abp.Application.Services.Dto;
using Bpm.Resource;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("module")]
    public class WorkflowQueryTests(ModuleFixture fixture)
    {
        /// <summary>
        /// The form has four top-level keys, but the seeded leave documents also carry "note". This
        /// lets slim form-field results (AppList, TaskList, note absent) be told apart from
        /// whole-document results (Apps, Tasks, note present).
        /// </summary>
        private const string LeaveForm = """
            { "components": [ { "type": "textfield", "key": "reason" }, { "type": "number", "key": "days" },
              { "type": "number", "key": "employeeId" }, { "type": "number", "key": "assignedUserId" } ] }
            """;
        /// <summary>
        /// Its only field, amount, sits inside a columns component, and the AppList test still
        /// expects amount 50 back.
        /// </summary>
        private const string ExpenseForm = """
            { "components": [ { "type": "columns", "columns": [ { "components": [ { "type": "currency", "key": "amount" } ] } ] } ] }
            """;

        /// <summary>
        /// Host rows under fresh app codes and user ids: Alice (U+1) and Bob (U+2); Bob is in OU U,
        /// Alice is in none. Leave instance 1 (running; Bob's, with an open
        /// task for Bob on its system task "approve" and a completed service task "notify") and 2
        /// (completed; Alice's, with a completed task for Alice), both tasks created by Alice;
        /// expense instance 3 (running; an open task for Bob, created by Bob).
        /// </summary>
        private const string Seed = """
            INSERT INTO "AbpUsers" ("Id", "UserName") VALUES ({2} + 1, 'alice'), ({2} + 2, 'bob');
            INSERT INTO "AbpUserOrganizationUnits" ("UserId", "OrganizationUnitId", "IsDeleted") VALUES ({2} + 2, {2}, false);
            INSERT INTO "WorkflowProcessApp" ("AppCode", "WebFormDefinition") VALUES ({0}, {3}), ({1}, {4});
            INSERT INTO "WorkflowAppInstance" ("AppCode", "Document") VALUES
              ({0}, jsonb_build_object('n', 1, 'reason', 'beach trip', 'days', 3, 'employeeId', {2} + 2, 'assignedUserId', {2} + 2, 'note', 'not in the form')),
              ({0}, jsonb_build_object('n', 2, 'reason', 'doctor', 'days', 1, 'employeeId', {2} + 1, 'assignedUserId', {2} + 1)),
              ({1}, jsonb_build_object('n', 3, 'amount', 50, 'employeeId', {2} + 2));
            INSERT INTO "WorkflowProcessInstance" ("AppInstanceId", "ProcessState", "AppName", "AppInstanceCode")
              SELECT "Id", CASE "Document"->>'n' WHEN '2' THEN 1 ELSE 0 END, 'Leave', "AppCode" || '-' || ("Document"->>'n')
              FROM "WorkflowAppInstance" WHERE "AppCode" IN ({0}, {1});
            INSERT INTO "WorkflowActivityInstance" ("AppInstanceId", "ActivityType", "ActivityState", "ActivityCode", "ActivityGuid", "ActivityName", "Tags")
              SELECT i."Id", a.t, a.s, a.c, i."AppCode" || a.c || a.n, a.c || ' step', a.tags FROM "WorkflowAppInstance" i
              JOIN (VALUES ('1', 0, 0, 'approve', 'urgent'), ('1', 1, 1, 'notify', NULL), ('2', 0, 1, 'approve', NULL), ('3', 0, 0, 'review', NULL))
                AS a(n, t, s, c, tags) ON a.n = i."Document"->>'n'
              WHERE i."AppCode" IN ({0}, {1});
            INSERT INTO "WorkflowTasks" ("AppInstanceId", "ActivityInstanceId", "TaskState", "ActivityCode", "ActivityGuid", "ActivityName",
                                         "AssignedToUserId", "AssignedToUserName", "CreatorUserId")
              SELECT a."AppInstanceId", a."Id", a."ActivityState", a."ActivityCode", a."ActivityGuid", a."ActivityName",
                     {2} + t.assigned, CASE t.assigned WHEN 1 THEN 'alice' ELSE 'bob' END, {2} + t.creator
              FROM "WorkflowActivityInstance" a JOIN "WorkflowAppInstance" i ON i."Id" = a."AppInstanceId"
              JOIN (VALUES ('1', 2, 1), ('2', 1, 1), ('3', 2, 2)) AS t(n, assigned, creator) ON t.n = i."Document"->>'n'
              WHERE i."AppCode" IN ({0}, {1}) AND a."ActivityType" = 0;
            """;

        /// <summary>
        /// Ou is both the organization unit id and the base of the user ids, matching {2} + 1 and
        /// {2} + 2 in Seed.
        /// </summary>
        private record World(string Leave, string Expense, long Ou)
        {
            public long Alice => Ou + 1;
            public long Bob => Ou + 2;
        }

        private async Task<World> SeedAsync()
        {
            // Eight hex digits of a new GUID make a code such as "wq1a2b3c4d". The two app codes
            // append "l" and "e", and the leave instance codes become e.g. "wq1a2b3c4dl-1".
            var code = "wq" + Guid.NewGuid().ToString("N")[..8];
            // NextInt64 gives 1,000,000 to 8,999,999, so Ou ends in 0 and different draws differ
            // by at least 10. For example, Ou 34,567,890 gives Alice 34,567,891 and Bob
            // 34,567,892, so user ids of different seeds don't overlap.
            var world = new World(code + "l", code + "e", Random.Shared.NextInt64(1_000_000, 9_000_000) * 10);
            // The arguments fill {0} to {4} in order, and ExecuteSqlRawAsync sends them as
            // parameters, so the form JSON goes in as a value.
            await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(Seed, world.Leave, world.Expense, world.Ou, LeaveForm, ExpenseForm));
            return world;
        }

        /// <summary>
        /// Serializes the anonymous input with Json.NET and casts the untyped result to T. tenantId
        /// is passed on as given and is null by default.
        /// </summary>
        private async Task<T> CallAsync<T>(string manager, string method, object input, int? tenantId = null)
            => (T)(await fixture.CallAsync(manager, method, JsonConvert.SerializeObject(input), tenantId))!;

        private Task<PagedResultDto<JObject>> AppListAsync(object input, int? tenantId = null)
            => CallAsync<PagedResultDto<JObject>>("AppQueryManager", "AppList", input, tenantId);

        private Task<PagedResultDto<JObject>> TaskListAsync(object input)
            => CallAsync<PagedResultDto<JObject>>("TaskQueryManager", "TaskList", input);

        /// <summary>
        /// Keeps only each row's DocumentObject and drops the paging totals.
        /// </summary>
        private async Task<List<JObject>> ActivitiesAsync(object input)
            => (await CallAsync<PagedResultDto<DynamicEntityQuery>>("ActivityQueryManager", "Activities", input)).Items
                .Select(x => x.DocumentObject).ToList();

        /// <summary>Query rules that both leave reasons ("beach trip", "doctor") pass.</summary>
        private static object ReasonHasT(string alias)
            => new { glue = "and", rules = new[] { new { field = alias + ".reason", type = "text", condition = new { type = "contains", filter = "t" } } } };

        /// <summary>The values of one field of the rows, sorted.</summary>
        private static List<string?> Values(IEnumerable<JObject> rows, string path)
            => rows.Select(r => (string?)r.SelectToken(path)).OrderBy(v => v).ToList();

        [Fact]
        public async Task AppList_gives_slim_form_fields_with_the_process_and_the_activities()
        {
            var w = await SeedAsync();

            // The key "<code> app" aliases the leave app as "app", so its fields are read under
            // "app". The expense call below has no alias and reads them under the app code.
            // Sorting by app.Id is expected to put beach trip first.
            var page = await AppListAsync(new { key = w.Leave + " app", includeActivities = true, sort = new[] { new { selector = "app.Id" } } });

            Assert.Equal(2, page.TotalCount);
            var first = page.Items[0];
            Assert.Equal("beach trip", (string?)first["app"]!["reason"]);
            Assert.Equal(w.Leave, (string?)first["app"]!["appCode"]);
            // note is stored in instance 1 but is not a form key, so the slim result should lack
            // it.
            Assert.Null(first["app"]!["note"]);
            Assert.Equal(0, (int)first["process"]!["processState"]!);
            // Both activities of instance 1 are listed, including the completed service task
            // notify. Order makes the check independent of row order.
            Assert.Equal(["approve", "notify"], first["processActivity"]!.Select(a => (string?)a["activityCode"]).Order());
            Assert.Equal(1, (int)page.Items[1]["process"]!["processState"]!);
            var expense = await AppListAsync(new { key = w.Expense });
            Assert.Equal(50, (int)expense.Items.Single()[w.Expense]!["amount"]!);
        }

        [Fact]
        public async Task AppList_filters_by_state_participant_ou_my_org_unit_search_and_tenant()
        {
            var w = await SeedAsync();
            async Task<List<string?>> Reasons(object input) => Values((await AppListAsync(input)).Items, $"{w.Leave}.reason");

            // Only instance 2 gets ProcessState 1 from the CASE in Seed, and the test expects that
            // state to be Completed.
            Assert.Equal(["doctor"], await Reasons(new { key = w.Leave, processState = "Completed" }));
            // Alice created the tasks of both leave instances, while Bob is only assigned one. The
            // test expects Alice to match both instances and Bob neither.
            Assert.Equal(["beach trip", "doctor"], await Reasons(new { key = w.Leave, participantUserId = w.Alice }));
            Assert.Empty(await Reasons(new { key = w.Leave, participantUserId = w.Bob }));
            // Bob, the only member of the unit, is the employee and assignee of instance 1. Alice
            // belongs to no unit, hence her empty result below.
            Assert.Equal(["beach trip"], await Reasons(new { key = w.Leave, ouId = w.Ou }));
            Assert.Equal(["beach trip"], await Reasons(new { key = w.Leave, onlyInMyOrgUnit = true, userId = w.Bob }));
            Assert.Empty(await Reasons(new { key = w.Leave, onlyInMyOrgUnit = true, userId = w.Alice }));
            // "URGENT" matches the "urgent" tag on instance 1's approve activity despite the case.
            // The next search matches the instance code "<leave>-2".
            Assert.Equal(["beach trip"], await Reasons(new { key = w.Leave, search = "URGENT" }));
            Assert.Equal(["doctor"], await Reasons(new { key = w.Leave, search = w.Leave + "-2" }));
            // The seed inserts give no tenant column, and tenant 5 is expected to see nothing.
            Assert.Equal(0, (await AppListAsync(new { key = w.Leave }, tenantId: 5)).TotalCount);
        }

        [Fact]
        public async Task AppsCount_counts_what_AppList_selects()
        {
            var w = await SeedAsync();
            Task<int> Count(object input) => CallAsync<int>("AppQueryManager", "AppsCount", input);

            Assert.Equal(2, await Count(new { key = w.Leave }));
            // Running keeps instance 1 only. days > 2 keeps beach trip (3) and drops doctor (1).
            // Adding ReasonHasT keeps the count at 1, since both reasons contain "t".
            Assert.Equal(1, await Count(new { key = w.Leave, processState = "Running" }));
            Assert.Equal(1, await Count(new { key = w.Leave, ouId = w.Ou }));
            Assert.Equal(1, await Count(new { key = w.Leave, filter = """["days", ">", 2]""" }));
            Assert.Equal(1, await Count(new { key = w.Leave, filter = """["days", ">", 2]""", query = ReasonHasT(w.Leave) }));
        }

        [Fact]
        public async Task Apps_gives_the_whole_stored_document()
        {
            var w = await SeedAsync();

            // Apps returns the stored document under the app code, so note is expected even though
            // the form lacks it.
            var page = await CallAsync<PagedResultDto<DynamicEntityQuery>>("AppQueryManager", "Apps", new { key = w.Leave, processState = "Running" });

            var row = page.Items.Single().DocumentObject;
            Assert.Equal("not in the form", (string?)row[w.Leave]!["note"]);
            Assert.Equal(0, (int)row["process"]!["processState"]!);
        }

        [Fact]
        public async Task TaskList_gives_each_task_with_its_activity_process_and_slim_app_data()
        {
            var w = await SeedAsync();

            // Only instance 1's approve task is assigned to Bob. The seed stores just
            // CreatorUserId, so the expected name "alice" comes through the seeded AbpUsers row.
            var page = await TaskListAsync(new { key = w.Leave, assignedUserId = w.Bob });

            var task = page.Items.Single();
            Assert.Equal("bob", (string?)task["processTask"]!["assignedToUserName"]);
            Assert.Equal("alice", (string?)task["processTask"]!["creatorUserName"]);
            Assert.Equal("approve", (string?)task["processActivity"]!["activityCode"]);
            Assert.Equal(w.Leave, (string?)task["process"]!["appCode"]);
            Assert.Equal("beach trip", (string?)task["processAppData"]!["reason"]);
            Assert.Null(task["processAppData"]!["note"]);
            // The two leave tasks have TaskState 0 and 1, copied from their activities' state, so
            // grouping by TaskState gives two groups.
            var groups = await TaskListAsync(new { key = w.Leave, columns = new[] { "count" }, group = new[] { new { selector = "processTask.TaskState" } } });
            Assert.Equal(2, groups.TotalCount);
        }

        [Fact]
        public async Task TaskList_filters_by_instance_ou_states_activity_keys_and_search()
        {
            var w = await SeedAsync();
            async Task<List<string?>> Assignees(object input) => Values((await TaskListAsync(input)).Items, "processTask.assignedToUserName");
            // Alice's only leave task belongs to instance 2 (doctor). Its instance id and activity
            // guid feed the filters below.
            var doctor = (await TaskListAsync(new { key = w.Leave, assignedUserId = w.Alice })).Items.Single();

            Assert.Equal(["alice"], await Assignees(new { key = w.Leave, appInstanceId = (long)doctor["process"]!["appInstanceId"]! }));
            Assert.Equal(["bob"], await Assignees(new { key = w.Leave, ouId = w.Ou }));
            // Task and activity states are 1 for instance 2's task and 0 for instance 1's, which
            // the test reads as Completed and Open/Active.
            Assert.Equal(["alice"], await Assignees(new { key = w.Leave, taskState = "Completed" }));
            Assert.Equal(["bob"], await Assignees(new { key = w.Leave, activityState = "Active" }));
            Assert.Equal(["alice"], await Assignees(new { key = w.Leave, processState = "Completed" }));
            Assert.Equal(["alice", "bob"], await Assignees(new { key = w.Leave, activityCode = "approve" }));
            // ActivityGuid joins app code, activity code and instance number, so it is unique per
            // instance and selects Alice's task alone.
            Assert.Equal(["alice"], await Assignees(new { key = w.Leave, activityGuid = (string?)doctor["processTask"]!["activityGuid"] }));
            // Across both codes, Bob is assigned the leave approve task and the expense review
            // task, hence two "bob" rows.
            Assert.Equal(["bob", "bob"], await Assignees(new { keys = new[] { w.Leave, w.Expense }, assignedUserId = w.Bob }));
            Assert.Equal(["bob"], await Assignees(new { key = w.Leave, search = "urgent" }));
            Assert.Empty(await Assignees(new { key = w.Leave + "x" }));
        }

        [Fact]
        public async Task Tasks_gives_the_whole_app_document_of_each_task()
        {
            var w = await SeedAsync();

            var page = await CallAsync<PagedResultDto<JObject>>("TaskQueryManager", "Tasks", new { keys = new[] { w.Leave, w.Expense }, assignedUserId = w.Bob });

            // These are Bob's two tasks. The expense document has no reason, so its null sorts
            // before "beach trip", and the leave document keeps note, unlike TaskList.
            Assert.Equal(2, page.TotalCount);
            Assert.Equal([null, "beach trip"], Values(page.Items, "processAppData.reason"));
            Assert.Contains(page.Items, t => (string?)t["processAppData"]!["note"] == "not in the form");
        }

        [Fact]
        public async Task TasksCount_counts_what_TaskList_selects()
        {
            var w = await SeedAsync();
            Task<int> Count(object input) => CallAsync<int>("TaskQueryManager", "TasksCount", input);

            Assert.Equal(2, await Count(new { key = w.Leave }));
            Assert.Equal(1, await Count(new { key = w.Leave, taskState = "Open" }));
            Assert.Equal(1, await Count(new { key = w.Leave, ouId = w.Ou }));
        }

        [Fact]
        public async Task Activities_gives_system_tasks_with_their_app_data_and_process()
        {
            var w = await SeedAsync();

            // Instance 1 also has the notify activity, yet only the two approve activities are
            // expected here. The ServiceTask filter in the next test reaches notify.
            var rows = await ActivitiesAsync(new { key = w.Leave });

            Assert.Equal(["approve step", "approve step"], Values(rows, "processActivity.activityName"));
            Assert.Equal(["beach trip", "doctor"], Values(rows, "processAppData.reason"));
            Assert.All(rows, r => Assert.Equal(w.Leave, (string?)r["process"]!["appCode"]));
        }

        [Fact]
        public async Task Activities_filter_by_type_participant_and_assignee()
        {
            var w = await SeedAsync();
            async Task<List<string?>> Reasons(object input) => Values(await ActivitiesAsync(input), "processAppData.reason");

            Assert.Equal(["notify"], Values(await ActivitiesAsync(new { key = w.Leave, activityType = "ServiceTask" }), "processActivity.activityCode"));
            // Alice created both approve tasks and is assigned only instance 2's. Asking for
            // participant Alice and assignee Bob is expected to leave only instance 1, so the
            // filters must all hold.
            Assert.Equal(["beach trip", "doctor"], await Reasons(new { key = w.Leave, participantUserId = w.Alice }));
            Assert.Empty(await Reasons(new { key = w.Leave, participantUserId = w.Bob }));
            Assert.Equal(["doctor"], await Reasons(new { key = w.Leave, assignedToUserId = w.Alice }));
            Assert.Equal(["beach trip"], await Reasons(new { key = w.Leave, participantUserId = w.Alice, assignedToUserId = w.Bob }));
            // days > 2 keeps beach trip, and ReasonHasT here uses the alias processAppData, which
            // both reasons pass.
            Assert.Equal(["beach trip"], await Reasons(new { key = w.Leave, filter = new object[] { "days", ">", 2 }, query = ReasonHasT("processAppData") }));
        }

        [Fact]
        public async Task Joins_from_the_app_data_reach_records_and_catalog_tables()
        {
            var w = await SeedAsync();
            // A definition with an empty form and one record whose userId is Bob give the joins a
            // target table.
            var cards = await fixture.AddDefinitionAsync("card", """{ "components": [] }""");
            await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(
                "INSERT INTO \"DynamicEntity\" (\"DynamicEntityDefinitionId\", \"Document\") VALUES ({0}, jsonb_build_object('name', 'Bob card', 'userId', {1}))",
                cards.Id, w.Bob));
            // Two inner joins link the source's employeeId to the card's userId, then the card's
            // userId to AbpUsers.Id. Only instance 1 has employeeId Bob (instance 2 has Alice), so
            // each query expects one row carrying c and u.
            object Joins(string source) => new[]
            {
                new { sid = source, tid = cards.Key + " c", sf = "employeeId", tf = "userId", type = "inner join" },
                new { sid = cards.Key + " c", tid = "AbpUsers u", sf = "userId", tf = "Id", type = "inner join" }
            };

            var apps = await AppListAsync(new { key = w.Leave, joins = Joins(w.Leave) });
            var tasks = await TaskListAsync(new { key = w.Leave, joins = Joins("processAppData") });
            var activities = await ActivitiesAsync(new { key = w.Leave, joins = Joins("processAppData") });
            var count = await CallAsync<int>("AppQueryManager", "AppsCount", new { key = w.Leave, joins = Joins(w.Leave) });

            foreach (var row in new[] { apps.Items.Single(), tasks.Items.Single(), activities.Single() })
            {
                Assert.Equal("Bob card", (string?)row["c"]!["name"]);
                Assert.Equal("bob", (string?)row["u"]!["userName"]);
            }
            Assert.Equal(1, count);
        }
    }
}
