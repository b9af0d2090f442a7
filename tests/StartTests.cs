/*
 * Checks that a manager method can be called through the fixture by type and method name with its
 * arguments as a JSON array: a contact is created and then deleted, and a document without content
 * is rejected.
 */
using Abp.UI;
using Newtonsoft.Json;
using Xunit;

namespace Bpm.DynamicQL.Tests
{
    [Collection("module")]
    public class StartTests(ModuleFixture fixture)
    {
        [Fact]
        public async Task The_example_resolves_a_manager_by_name_and_binds_json_arguments()
        {
            var contacts = await fixture.AddDefinitionAsync("contact", Schemas.Contact);
            // JsonConvert.ToString quotes and escapes the definition, so it can be embedded as a
            // string element in the argument array below.
            var schema = JsonConvert.ToString(contacts.JsonDefinition);

            var id = await fixture.CallAsync("ResourceOperationManager", "CreateAndGetIdAsync",
                $$"""[ { "DynamicEntityDefinitionId": {{contacts.Id}}, "Document": { "name": "Ada" } }, 0, {{schema}}, 1 ]""", 1, 1);
            var deleted = await fixture.CallAsync("ResourceOperationManager", "DeleteAsync", $"[{id}]", 1, 1);

            Assert.IsType<long>(id);
            Assert.Null(deleted);
            // The same call with an empty Document must fail with UserFriendlyException instead of
            // returning an id.
            await Assert.ThrowsAsync<UserFriendlyException>(() => fixture.CallAsync("ResourceOperationManager", "CreateAndGetIdAsync",
                $$"""[ { "DynamicEntityDefinitionId": {{contacts.Id}}, "Document": {} }, 0, {{schema}}, 1 ]""", 1, 1));
        }
    }
}
