-- Example data for the tenant, organisation-unit, global and visibility queries (host database).
-- Definition "asset"; tenant 1 shares the host database, tenant 2 has its own (seed-tenant.sql);
-- tenant 1's units: 1 Sales > 2 Sales North, 3 Support; user 5 is in unit 2, user 6 in unit 3.
INSERT INTO "DynamicEntityDefinition" ("Key", "ModuleCode", "JsonDefinition")
VALUES ('asset', 'crm', '{"components":[{"type":"textfield","key":"name","label":"Name","input":true}]}');
INSERT INTO "AbpTenants" ("Id", "Name", "TenancyName", "ConnectionString") VALUES
    (1, 'Alpha', 'alpha', NULL),
    (2, 'Beta', 'beta', 'Host=127.0.0.1;Port=5432;Database=' || current_database() || '_tenant;Username=postgres;Password=postgres');
INSERT INTO "AbpOrganizationUnits" ("Id", "TenantId", "ParentId", "Code", "DisplayName") VALUES
    (1, 1, NULL, '00001', 'Sales'), (2, 1, 1, '00001.00001', 'Sales North'), (3, 1, NULL, '00002', 'Support');
INSERT INTO "AbpUserOrganizationUnits" ("TenantId", "UserId", "OrganizationUnitId") VALUES (1, 5, 2), (1, 6, 3);
ALTER TABLE "AbpTenants" ALTER COLUMN "Id" RESTART WITH 3;
ALTER TABLE "AbpOrganizationUnits" ALTER COLUMN "Id" RESTART WITH 4;

-- Records: tenant 1's own (Scope null = Tenant), one shared with tenant 2; tenant 2's shared with
-- tenant 1; the host's global and system rows.
INSERT INTO "DynamicEntity" ("TenantId", "DynamicEntityDefinitionId", "Document", "OrganizationUnitId", "Scope")
SELECT t, d."Id", jsonb_build_object('name', n), ou, s
FROM "DynamicEntityDefinition" d, (VALUES
    (1, 'Desk Sales', 1, NULL), (1, 'Desk North', 2, NULL), (1, 'Desk Support', 3, NULL), (1, 'Desk', NULL, NULL),
    (1, 'Van', NULL, 'Shared'), (2, 'Trailer', NULL, 'Shared'),
    (NULL, 'Printer', NULL, 'Global'), (NULL, 'Fax', NULL, 'Global'), (NULL, 'Projector', NULL, 'Global'),
    (NULL, 'Server room', NULL, 'System')) AS r(t, n, ou, s)
WHERE d."Key" = 'asset';
INSERT INTO "DynamicEntityShareTenant" ("DynamicEntityId", "SharedTenantId")
SELECT "Id", CASE "Document"->>'name' WHEN 'Van' THEN 2 ELSE 1 END FROM "DynamicEntity" WHERE "Document"->>'name' IN ('Van', 'Trailer');

-- Tenant 1 hides Fax and replaces Printer with its own copy.
INSERT INTO "DynamicEntityTenantPreference" ("TenantId", "DynamicEntityId", "PreferenceType")
SELECT 1, "Id", 'HideResource' FROM "DynamicEntity" WHERE "Document"->>'name' = 'Fax';
INSERT INTO "DynamicEntityResourceOverride" ("TenantId", "SourceDynamicEntityId", "OverrideMode")
SELECT 1, "Id", 'Replace' FROM "DynamicEntity" WHERE "Document"->>'name' = 'Printer';
INSERT INTO "DynamicEntity" ("TenantId", "DynamicEntityDefinitionId", "Document")
SELECT 1, "DynamicEntityDefinitionId", jsonb_build_object('name', 'Printer (alpha)') FROM "DynamicEntity" WHERE "Document"->>'name' = 'Printer';
