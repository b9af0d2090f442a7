/*
 * Holds the Form.io definitions that the tests insert, as raw JSON strings. Contact and Country
 * are fixed constants. Address builds its JSON by replacing the COUNTRY_KEY placeholder with the
 * key of a Country definition.
 */
namespace Bpm.DynamicQL.Tests
{
    /// <summary>
    /// Form.io definitions the tests insert.
    /// </summary>
    public static class Schemas
    {
        /// <summary>
        /// Puts many component kinds in one definition. Inputs sit both inside a panel and inside
        /// columns. It has validation rules (required, maxLength, pattern, min/max), a unique flag,
        /// an encrypted field, a select with a default and fixed values, a file field and a
        /// datetime. The button has no "input" flag.
        /// </summary>
        public const string Contact = """
        {
          "components": [
            { "type": "panel", "key": "main", "components": [
              { "type": "textfield", "key": "name", "label": "Name", "input": true,
                "validate": { "required": true, "maxLength": 40 } },
              { "type": "email", "key": "email", "label": "Email", "input": true }
            ] },
            { "type": "columns", "key": "cols", "columns": [
              { "components": [ { "type": "textfield", "key": "code", "label": "Code", "input": true, "unique": true,
                                  "validate": { "pattern": "^[A-Z]{2}[0-9]+$" } } ] },
              { "components": [ { "type": "number", "key": "age", "label": "Age", "input": true,
                                  "validate": { "min": 0, "max": 150 } } ] }
            ] },
            { "type": "textfield", "key": "secret", "label": "Secret", "input": true, "encrypted": true },
            { "type": "select", "key": "status", "label": "Status", "input": true, "defaultValue": "active",
              "data": { "values": [ { "label": "Active", "value": "active" }, { "label": "Closed", "value": "closed" } ] } },
            { "type": "file", "key": "files", "label": "Files", "input": true, "storage": "indexeddb" },
            { "type": "datetime", "key": "born", "label": "Born", "input": true },
            { "type": "button", "key": "submit", "label": "Submit" }
          ]
        }
        """;

        /// <summary>
        /// Two text inputs. "code" is the property an Address select reads through its
        /// valueProperty, and "region" has a default of "EU".
        /// </summary>
        public const string Country = """
        {
          "components": [
            { "type": "textfield", "key": "code", "label": "Code", "input": true },
            { "type": "textfield", "key": "region", "label": "Region", "input": true, "defaultValue": "EU" }
          ]
        }
        """;

        /// <summary>
        /// An address whose "country" select reads its values from a Country definition by code.
        /// </summary>
        public static string Address(string countryKey) => """
        {
          "components": [
            { "type": "textfield", "key": "street", "label": "Street", "input": true },
            { "type": "select", "key": "country", "label": "Country", "input": true,
              "dataSrc": "resource", "valueProperty": "code", "data": { "resource": "COUNTRY_KEY" } }
          ]
        }
        """.Replace("COUNTRY_KEY", countryKey);
    }
}
