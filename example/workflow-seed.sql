-- Example workflow data (host rows) for args/app-list, apps-count, task-list, tasks, tasks-count and activities.json.
-- Users 1 (alice) and 2 (bob); bob is a member of OU 1. Two process apps with their Form.io forms:
-- "leave" (instances 1 running and 2 completed) and "expense" (instance 3 running).
INSERT INTO "AbpUsers" ("Id", "UserName", "Name") VALUES (1, 'alice', 'Alice'), (2, 'bob', 'Bob');
INSERT INTO "AbpOrganizationUnits" ("Id", "Code", "DisplayName") VALUES (1, '00001', 'Sales');
INSERT INTO "AbpUserOrganizationUnits" ("UserId", "OrganizationUnitId") VALUES (2, 1);
INSERT INTO "WorkflowProcessApp" ("AppCode", "Name", "WebFormDefinition") VALUES
 ('leave', 'Leave', '{"components":[{"type":"textfield","key":"reason"},{"type":"number","key":"days"},{"type":"number","key":"employeeId"},{"type":"number","key":"assignedUserId"}]}'),
 ('expense', 'Expense', '{"components":[{"type":"currency","key":"amount"},{"type":"number","key":"employeeId"}]}');
INSERT INTO "WorkflowAppInstance" ("Id", "AppCode", "Document", "CreatorUserId") VALUES
 (1, 'leave', '{"reason":"beach trip","days":3,"employeeId":2,"assignedUserId":2,"note":"not in the form"}', 2),
 (2, 'leave', '{"reason":"doctor","days":1,"employeeId":1,"assignedUserId":1}', 1),
 (3, 'expense', '{"amount":50,"employeeId":2}', 2);
INSERT INTO "WorkflowProcessInstance" ("AppInstanceId", "ProcessState", "ProcessGuid", "ProcessName", "AppName", "AppInstanceCode", "Version") VALUES
 (1, 0, gen_random_uuid(), 'Leave request', 'Leave', 'LV-1', 1),
 (2, 1, gen_random_uuid(), 'Leave request', 'Leave', 'LV-2', 1),
 (3, 0, gen_random_uuid(), 'Expense claim', 'Expense', 'EX-1', 2);
INSERT INTO "WorkflowActivityInstance" ("Id", "AppInstanceId", "ActivityType", "ActivityState", "ActivityCode", "ActivityGuid", "ActivityName", "Tags") VALUES
 (1, 1, 0, 0, 'approve', 'a-1', 'Approve leave', 'urgent'),
 (2, 1, 1, 1, 'notify', 'a-2', 'Notify HR', NULL),
 (3, 2, 0, 1, 'approve', 'a-3', 'Approve leave', NULL),
 (4, 3, 0, 0, 'review', 'a-4', 'Review expense', NULL);
INSERT INTO "WorkflowTasks" ("AppInstanceId", "ActivityInstanceId", "TaskState", "ActivityCode", "ActivityGuid", "ActivityName", "AssignedToUserId", "AssignedToUserName", "CreatorUserId") VALUES
 (1, 1, 0, 'approve', 'a-1', 'Approve leave', 2, 'bob', 1),
 (2, 3, 1, 'approve', 'a-3', 'Approve leave', 1, 'alice', 1),
 (3, 4, 0, 'review', 'a-4', 'Review expense', 2, 'bob', 2);
SELECT setval(pg_get_serial_sequence('"' || t || '"', 'Id'), 10) FROM unnest(ARRAY['AbpUsers', 'AbpOrganizationUnits', 'WorkflowAppInstance', 'WorkflowActivityInstance']) AS t;
