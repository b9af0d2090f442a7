-- Example data of tenant 2 ("beta"), which keeps its records in its own database (the host
-- database's name plus "_tenant"; see seed-scoped.sql).
INSERT INTO "DynamicEntityDefinition" ("Key", "ModuleCode", "JsonDefinition")
VALUES ('asset', 'crm', '{"components":[{"type":"textfield","key":"name","label":"Name","input":true}]}');
INSERT INTO "DynamicEntity" ("TenantId", "DynamicEntityDefinitionId", "Document")
SELECT 2, "Id", '{"name": "Laptop"}' FROM "DynamicEntityDefinition" WHERE "Key" = 'asset';
