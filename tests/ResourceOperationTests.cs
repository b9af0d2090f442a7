/*
 * Exercises IResourceOperationManager against the real database: create, validation, unique
 * fields, merging and replacing updates, patches, upserts, deletes and Excel-import lookups. Each
 * operation runs through fixture.RunAsync under tenant 7 and user 3 unless a test picks others.
 * Results are read back by LoadAsync in a separate unit of work without tracking, so assertions
 * see what was stored rather than the in-memory entity. Every test makes its own definition with a
 * fresh key, so no test sees another's rows.
 */
using Abp.Domain.Entities;
using Abp.UI;
using Bpm.DynamicQL.Resources;
using Bpm.Resource;
using Bpm.Resources;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("module")]
    public class ResourceOperationTests(ModuleFixture fixture)
    {
        /// <summary>
        /// Session tenant for most calls; the create test checks that the stored TenantId comes
        /// from here, not from the document.
        /// </summary>
        private const int Tenant = 7;
        private const long User = 3;

        /// <summary>
        /// The user id is passed both as the creator argument and as the session user.
        /// </summary>
        private Task<long> CreateAsync(DynamicEntityDefinition definition, string document, int? tenantId = Tenant)
            => fixture.RunAsync<IResourceOperationManager, long>(m => m.CreateAndGetIdAsync(
                new DynamicEntity { DynamicEntityDefinitionId = definition.Id, Document = JObject.Parse(document) },
                EntityStateEnum.Default, definition.JsonDefinition, User), tenantId, User);

        /// <summary>
        /// Reads the row with no session tenant and no tracking; the delete test relies on this
        /// also returning a soft-deleted row.
        /// </summary>
        private Task<DynamicEntity> LoadAsync(long id)
            => fixture.DbAsync(db => db.DynamicEntities.AsNoTracking().SingleAsync(e => e.Id == id));

        /// <summary>
        /// Each call inserts a new contact definition, so unique-field checks in one test never
        /// collide with another's records.
        /// </summary>
        private Task<DynamicEntityDefinition> ContactsAsync() => fixture.AddDefinitionAsync("contact", Schemas.Contact);

        [Fact]
        public async Task CreateAndGetIdAsync_processes_and_stores_the_document()
        {
            var contacts = await ContactsAsync();
            var fileId = Guid.NewGuid();
            // Inserts a temporary binary-object row for tenant 7; the document below references it
            // by id, and the test later checks the create made it permanent and pointed it at the
            // new record.
            await fixture.DbAsync(db => db.Database.ExecuteSqlRawAsync(
                "INSERT INTO \"AppBinaryObjects\" (\"Id\", \"TenantId\", \"IsTemp\") VALUES ({0}, {1}, true)", fileId, Tenant));

            // The document carries values that must be changed on the way in: Id and TenantId to
            // be dropped, a capitalised status, an age padded with spaces, a plain secret and a
            // date string.
            var id = await CreateAsync(contacts, $$"""
                { "Id": 99, "TenantId": 1, "name": "Ada", "email": "ada@example.com", "code": "AB1", "age": " 36 ",
                  "secret": "s3cret", "status": "Closed", "born": "1990-05-01", "files": [ { "id": "{{fileId}}" } ] }
                """);

            var row = await LoadAsync(id);
            Assert.Equal(Tenant, row.TenantId);
            Assert.Equal(User, row.CreatorUserId);
            // On a fresh insert the current hash and the initial hash must be equal; the update
            // tests check that they diverge afterwards.
            Assert.Equal(row.DocumentHash, row.InitialHash);
            Assert.Equal(64, row.DocumentHash.Length);
            Assert.False(row.Document.ContainsKey("Id"));
            Assert.False(row.Document.ContainsKey("TenantId"));
            Assert.Equal("closed", (string?)row.Document["status"]);
            // The padded string " 36 " is stored as the number 36.
            Assert.Equal(36m, (decimal)row.Document["age"]!);
            Assert.Equal(new DateTime(1990, 5, 1), (DateTime)row.Document["born"]!);
            var secret = (string)row.Document["secret"]!;
            // The stored secret must be in encrypted form and must not contain the plain text
            // anywhere.
            Assert.True(Bpm.Cryptography.EncryptionManager.IsEncrypted(secret));
            Assert.DoesNotContain("s3cret", secret);
            // SqlQueryRaw for a scalar type needs the column aliased "Value"; the NOT "IsTemp"
            // condition makes the query fail unless the file row was marked permanent.
            var file = await fixture.DbAsync(db => db.Database
                .SqlQueryRaw<long?>("SELECT \"ReferenceId\" AS \"Value\" FROM \"AppBinaryObjects\" WHERE \"Id\" = {0} AND NOT \"IsTemp\"", fileId)
                .SingleAsync());
            Assert.Equal(id, file);
        }

        [Fact]
        public async Task CreateAndGetIdAsync_fills_defaults_and_does_not_encrypt_twice()
        {
            var contacts = await ContactsAsync();
            // Produces a value already in encrypted form, to check that create leaves such a
            // secret as it is.
            var encrypted = await fixture.RunAsync<Bpm.Cryptography.EncryptionManager, string>(e => Task.FromResult(e.Encrypt("x")));

            // An empty status is expected to be replaced by the schema default "active", not
            // stored as an empty string.
            var id = await CreateAsync(contacts, $$"""{ "name": "Bo", "status": "", "secret": "{{encrypted}}" }""");

            var row = await LoadAsync(id);
            Assert.Equal("active", (string?)row.Document["status"]);
            Assert.Equal(encrypted, (string?)row.Document["secret"]);
        }

        [Fact]
        public async Task CreateAndGetId_inserts_synchronously()
        {
            var contacts = await ContactsAsync();

            // The synchronous method is wrapped in Task.FromResult so it still runs inside
            // RunAsync's session and unit of work.
            var id = await fixture.RunAsync<IResourceOperationManager, long>(m => Task.FromResult(m.CreateAndGetId(
                new DynamicEntity { DynamicEntityDefinitionId = contacts.Id, Document = JObject.Parse("""{ "name": "Cy" }""") },
                EntityStateEnum.Default, contacts.JsonDefinition, User)), Tenant, User);

            Assert.Equal("Cy", (string?)(await LoadAsync(id)).Document["name"]);
        }

        [Fact]
        public async Task Invalid_documents_are_refused_with_the_failing_fields_named()
        {
            var contacts = await ContactsAsync();

            // One document fails several rules at once, and the single exception message is
            // expected to name every failing field, including the missing name.
            var error = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(contacts,
                """{ "email": "not-an-email", "code": "x1", "age": 200 }"""));

            Assert.Contains("name: Field is required.", error.Message);
            Assert.Contains("email:", error.Message);
            Assert.Contains("code: Value does not match required pattern.", error.Message);
            Assert.Contains("age:", error.Message);
            // 41 characters is one over the limit of 40 named in the expected message.
            var tooLong = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(contacts,
                $$"""{ "name": "{{new string('n', 41)}}" }"""));
            Assert.Contains("name: Length must be at most 40.", tooLong.Message);
            // 1e300 is valid JSON but far beyond the range of decimal (about 7.9e28); the test
            // expects a validation message naming the field, not another exception type.
            var huge = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(contacts, """{ "name": "A", "age": 1e300 }"""));
            Assert.Contains("age: Expected a number.", huge.Message);
            // A one-field integer definition built inline for the overflow case below.
            var counters = await fixture.AddDefinitionAsync("counter", """{ "components": [ { "type": "integer", "key": "visits", "input": true } ] }""");
            // The 21-digit value is above long.MaxValue (about 9.2e18) and is expected to be
            // refused as not an integer.
            var big = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(counters, """{ "visits": 100000000000000000000 }"""));
            Assert.Contains("visits: Expected an integer.", big.Message);
        }

        [Fact]
        public async Task Unique_fields_are_unique_among_live_rows_of_the_tenant()
        {
            var contacts = await ContactsAsync();
            var first = await CreateAsync(contacts, """{ "name": "A", "code": "UQ1" }""");

            // Same code, same tenant, while the first record is live: refused.
            var error = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(contacts, """{ "name": "B", "code": "UQ1" }"""));
            Assert.Contains("Code must be unique.", error.Message);

            // The same code is accepted for tenant 8, so uniqueness is checked per tenant.
            await CreateAsync(contacts, """{ "name": "C", "code": "UQ1" }""", tenantId: Tenant + 1);
            // Soft-deleting the first record frees the code, so the create after it succeeds; only
            // live rows count.
            await fixture.RunAsync<IResourceOperationManager>(m => m.DeleteAsync(first), Tenant, User);
            await CreateAsync(contacts, """{ "name": "D", "code": "UQ1" }""");
        }

        [Fact]
        public async Task Type_normalisation_refuses_values_of_the_wrong_type()
        {
            var contacts = await ContactsAsync();

            // A value that cannot be converted to the field's type is refused with a message
            // naming the field and the expected type.
            var date = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(contacts, """{ "name": "A", "born": "someday" }"""));
            Assert.Contains("'born' expects a valid DateTime", date.Message);
            var number = await Assert.ThrowsAsync<UserFriendlyException>(() => CreateAsync(contacts, """{ "name": "A", "age": "old" }"""));
            Assert.Contains("'age' expects a number", number.Message);
        }

        /// <summary>
        /// Loads the record through IResourceManager and deep-clones its stored document before
        /// swapping in the new one, so the copy passed as the existing document is independent of
        /// the entity; it runs as user 4 so the modifier id can be told apart from the creator.
        /// </summary>
        private Task UpdateWithAsync(long id, string document, bool overrideDocument)
            => fixture.RunAsync<IResourceManager>(async resources =>
            {
                var entity = await resources.GetAsync(id);
                var existing = (JObject)entity.Document.DeepClone();
                entity.Document = JObject.Parse(document);
                var operations = fixture.Ioc.Resolve<IResourceOperationManager>();
                // The definition JSON is fetched by the entity's definition id inside the same
                // unit of work, the way a caller holding only the entity would get it.
                var definition = await fixture.Ioc.Resolve<IResourceDefinitionManager>().GetAsync(entity.DynamicEntityDefinitionId);
                if (overrideDocument)
                    await operations.UpdateOverrideAsync(entity, existing, EntityStateEnum.Default, definition.JsonDefinition, User + 1);
                else
                    await operations.UpdateAsync(entity, existing, EntityStateEnum.Default, definition.JsonDefinition, User + 1);
            }, Tenant, User + 1);

        [Fact]
        public async Task UpdateAsync_merges_and_UpdateOverrideAsync_replaces()
        {
            var contacts = await ContactsAsync();
            var id = await CreateAsync(contacts, """{ "name": "A", "email": "a@example.com" }""");

            // A merging update with only a name must keep the email stored on create.
            await UpdateWithAsync(id, """{ "name": "B" }""", overrideDocument: false);
            var merged = await LoadAsync(id);
            Assert.Equal("B", (string?)merged.Document["name"]);
            Assert.Equal("a@example.com", (string?)merged.Document["email"]);
            // The modifier is the user id passed to the update (4), not the creator (3).
            Assert.Equal(User + 1, merged.LastModifierUserId);
            Assert.NotNull(merged.LastModificationTime);
            Assert.NotEqual(merged.InitialHash, merged.DocumentHash);

            // The replacing update with only a name must drop the email.
            await UpdateWithAsync(id, """{ "name": "C" }""", overrideDocument: true);
            var replaced = await LoadAsync(id);
            Assert.Equal("C", (string?)replaced.Document["name"]);
            Assert.False(replaced.Document.ContainsKey("email"));
        }

        [Fact]
        public async Task UpdateDocumentAsync_and_UpdateDynamicEntityAsync_merge_into_the_stored_record()
        {
            var contacts = await ContactsAsync();
            var id = await CreateAsync(contacts, """{ "name": "A", "email": "a@example.com", "code": "UD1" }""");

            // Merges a partial document into the record found by id; status is normalised to lower
            // case here just as on create.
            await fixture.RunAsync<IResourceOperationManager>(m => m.UpdateDocumentAsync(
                id, JObject.Parse("""{ "name": "B", "status": "Closed" }"""), EntityStateEnum.Default, contacts.JsonDefinition, User), Tenant, User);
            var afterDocument = await LoadAsync(id);
            Assert.Equal("B", (string?)afterDocument.Document["name"]);
            Assert.Equal("closed", (string?)afterDocument.Document["status"]);
            Assert.Equal("a@example.com", (string?)afterDocument.Document["email"]);
            // An id one million above an existing one is not expected to exist, and the message is
            // checked exactly.
            var missing = await Assert.ThrowsAsync<UserFriendlyException>(() => fixture.RunAsync<IResourceOperationManager>(m => m.UpdateDocumentAsync(
                id + 1_000_000, JObject.Parse("""{ "name": "D" }"""), EntityStateEnum.Default, contacts.JsonDefinition, User), Tenant, User));
            Assert.Equal("Resource not found.", missing.Message);

            // UpdateDynamicEntityAsync takes an already-loaded entity plus a partial document; the
            // code set on create must survive the merge.
            await fixture.RunAsync<IResourceManager>(async resources =>
            {
                var entity = await resources.GetAsync(id);
                await fixture.Ioc.Resolve<IResourceOperationManager>().UpdateDynamicEntityAsync(
                    entity, JObject.Parse("""{ "name": "C" }"""), EntityStateEnum.Default, contacts.JsonDefinition, User);
            }, Tenant, User);
            var afterEntity = await LoadAsync(id);
            Assert.Equal("C", (string?)afterEntity.Document["name"]);
            Assert.Equal("UD1", (string?)afterEntity.Document["code"]);
        }

        [Fact]
        public async Task UpdateDocumentByPropAsync_updates_every_record_with_the_value()
        {
            var contacts = await ContactsAsync();
            var first = await CreateAsync(contacts, """{ "name": "A", "email": "team@example.com" }""");
            var second = await CreateAsync(contacts, """{ "name": "B", "email": "team@example.com" }""");
            var other = await CreateAsync(contacts, """{ "name": "C", "email": "other@example.com" }""");

            // Applies the same partial document to every record of the definition whose email
            // equals the given value.
            await fixture.RunAsync<IResourceOperationManager>(m => m.UpdateDocumentByPropAsync(
                "email", "team@example.com", JObject.Parse("""{ "status": "closed" }"""), EntityStateEnum.Default,
                contacts.Id, contacts.JsonDefinition, User), Tenant, User);

            Assert.Equal("closed", (string?)(await LoadAsync(first)).Document["status"]);
            Assert.Equal("closed", (string?)(await LoadAsync(second)).Document["status"]);
            // The third record keeps the default "active" it got on create, showing that only
            // matching records were touched.
            Assert.Equal("active", (string?)(await LoadAsync(other)).Document["status"]);
        }

        /// <summary>
        /// Passes through the optional record id, business-key field names and expected
        /// modification time that select between update and insert.
        /// </summary>
        private Task<long> UpsertAsync(DynamicEntityDefinition definition, string document, long? id = null,
            string[]? businessKeys = null, DateTime? expected = null)
            => fixture.RunAsync<IResourceOperationManager, long>(m => m.UpsertAsync(definition.Id, JObject.Parse(document),
                EntityStateEnum.Default, definition.JsonDefinition, User, id, businessKeys, expected), Tenant, User);

        [Fact]
        public async Task UpsertAsync_updates_by_id_or_business_keys_else_inserts()
        {
            var contacts = await ContactsAsync();
            // No record has code BK1 yet, so this call inserts and returns the new id.
            var inserted = await UpsertAsync(contacts, """{ "name": "A", "code": "BK1" }""", businessKeys: ["code"]);

            // Matches the first record by its code and updates it, so the same id comes back.
            var byKey = await UpsertAsync(contacts, """{ "name": "B", "code": "BK1" }""", businessKeys: ["code"]);
            // Updates by id with a document that has no code; the assertions below show the stored
            // code is gone afterwards, so the upsert replaces rather than merges.
            var byId = await UpsertAsync(contacts, """{ "name": "C" }""", id: inserted);
            // BK2 matches nothing, so a second record is inserted.
            var another = await UpsertAsync(contacts, """{ "name": "D", "code": "BK2" }""", businessKeys: ["code"]);

            Assert.Equal(inserted, byKey);
            Assert.Equal(inserted, byId);
            Assert.NotEqual(inserted, another);
            var row = await LoadAsync(inserted);
            Assert.Equal("C", (string?)row.Document["name"]);
            Assert.False(row.Document.ContainsKey("code"));
        }

        [Fact]
        public async Task UpsertAsync_checks_the_expected_modification_time()
        {
            var contacts = await ContactsAsync();
            var id = await UpsertAsync(contacts, """{ "name": "A" }""");
            // Updating once gives the record a modification time, which the next line reads for
            // the concurrency checks.
            await UpsertAsync(contacts, """{ "name": "B" }""", id: id);
            var stamp = (await LoadAsync(id)).LastModificationTime!.Value;

            // An expected time one second older than the stored one is refused; the exact stored
            // time is accepted on the next line.
            await Assert.ThrowsAsync<UserFriendlyException>(() => UpsertAsync(contacts, """{ "name": "C" }""", id: id, expected: stamp.AddSeconds(-1)));
            await UpsertAsync(contacts, """{ "name": "D" }""", id: id, expected: stamp);

            Assert.Equal("D", (string?)(await LoadAsync(id)).Document["name"]);
            // Naming a business key that the document does not contain is refused, with the key
            // named in the message.
            var missing = await Assert.ThrowsAsync<UserFriendlyException>(() => UpsertAsync(contacts, """{ "name": "E" }""", businessKeys: ["code"]));
            Assert.Contains("Business key 'code' is missing", missing.Message);
        }

        [Fact]
        public async Task PatchDocumentAsync_sets_paths_then_drops_remove_paths()
        {
            var contacts = await ContactsAsync();
            // The nested address object lets the patch below set and remove values by dotted path.
            var id = await CreateAsync(contacts, """{ "name": "A", "email": "a@example.com", "address": { "city": "X", "zip": "1" } }""");

            // "address.city" sets a nested value; email is both set and listed for removal, and
            // the assertions show removal runs after the sets, so email ends up absent.
            await fixture.RunAsync<IResourceOperationManager>(m => m.PatchDocumentAsync(id,
                JObject.Parse("""{ "name": "B", "address.city": "Y", "email": "b@example.com" }"""), ["email", "address.zip"],
                EntityStateEnum.Default, contacts.JsonDefinition, User), Tenant, User);

            var row = await LoadAsync(id);
            Assert.Equal("B", (string?)row.Document["name"]);
            Assert.Equal("Y", (string?)row.Document["address"]!["city"]);
            // The indexer returns null because "zip" was removed from the nested object.
            Assert.Null(row.Document["address"]!["zip"]);
            Assert.False(row.Document.ContainsKey("email"));
            Assert.NotEqual(row.InitialHash, row.DocumentHash);

            // An expected modification time five minutes before the stored one is refused as
            // stale; a null remove list is accepted.
            var stale = await Assert.ThrowsAsync<UserFriendlyException>(() => fixture.RunAsync<IResourceOperationManager>(m => m.PatchDocumentAsync(id,
                JObject.Parse("""{ "name": "C" }"""), null, EntityStateEnum.Default, contacts.JsonDefinition, User,
                row.LastModificationTime!.Value.AddMinutes(-5)), Tenant, User));
            Assert.Contains("modified by another request", stale.Message);

            // An id expected not to exist, with an empty remove list, gives the exact not-found
            // message.
            var missing = await Assert.ThrowsAsync<UserFriendlyException>(() => fixture.RunAsync<IResourceOperationManager>(m => m.PatchDocumentAsync(987654,
                JObject.Parse("""{ "name": "x" }"""), [], EntityStateEnum.Default, contacts.JsonDefinition, User), Tenant, User));
            Assert.Equal("Resource not found.", missing.Message);
        }

        [Fact]
        public async Task DeleteAsync_soft_deletes_and_TryDeleteAsync_accepts_a_record_already_gone()
        {
            var contacts = await ContactsAsync();
            var id = await CreateAsync(contacts, """{ "name": "A" }""");

            // Soft delete keeps the row and records who deleted it and when, all checked below.
            await fixture.RunAsync<IResourceOperationManager>(m => m.DeleteAsync(id), Tenant, User);
            var row = await LoadAsync(id);
            Assert.True(row.IsDeleted);
            Assert.Equal(User, row.DeleterUserId);
            Assert.NotNull(row.DeletionTime);

            // TryDeleteAsync returns quietly for a record already deleted, while DeleteAsync on
            // the same id throws EntityNotFoundException rather than UserFriendlyException.
            await fixture.RunAsync<IResourceOperationManager>(m => m.TryDeleteAsync(id), Tenant, User);
            await Assert.ThrowsAsync<EntityNotFoundException>(() => fixture.RunAsync<IResourceOperationManager>(m => m.DeleteAsync(id), Tenant, User));
        }

        [Fact]
        public async Task Excel_import_links_or_creates_the_related_record()
        {
            var countries = await fixture.AddDefinitionAsync("country", Schemas.Country);
            // The address schema is built from the country definition's key, which is how an
            // imported country code is looked up.
            var addresses = await fixture.AddDefinitionAsync("address", Schemas.Address(countries.Key));
            // DE exists before the import; FR does not.
            var germany = await CreateAsync(countries, """{ "code": "DE" }""");

            // Both the entity's state and the state argument are set to Excel; the helper returns
            // the stored document of the created address.
            async Task<JObject> ImportAsync(string document) => (await LoadAsync(await fixture.RunAsync<IResourceOperationManager, long>(m => m.CreateAndGetIdAsync(
                new DynamicEntity { DynamicEntityDefinitionId = addresses.Id, Document = JObject.Parse(document), EntityState = EntityStateEnum.Excel },
                EntityStateEnum.Excel, addresses.JsonDefinition, User), Tenant, User))).Document;

            var linked = await ImportAsync("""{ "street": "Main", "country": "DE" }""");
            var created = await ImportAsync("""{ "street": "Rue", "country": "FR" }""");

            // The imported code DE is resolved to the existing country's id and stored in
            // country_id.
            Assert.Equal(germany, (long)linked["country_id"]!);
            // FR had no match, so the import created a country record; its id in country_id leads
            // to a record with code FR, region EU, Excel state and the country definition.
            var france = await LoadAsync((long)created["country_id"]!);
            Assert.Equal("FR", (string?)france.Document["code"]);
            Assert.Equal("EU", (string?)france.Document["region"]);
            Assert.Equal(EntityStateEnum.Excel, france.EntityState);
            Assert.Equal(countries.Id, france.DynamicEntityDefinitionId);
        }
    }
}
