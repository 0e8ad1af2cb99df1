-- Actions data store: the actions (and action templates of an asset type) and their executions.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tName VARCHAR(255), Event_Type INT, Employee_ID INT, Action_Type INT,
  Prev_Action INT, Earliest_Start DATETIME, Action_Status INT, Approval INT, Exec_Status INT, Command VARCHAR(1000),
  Email_To VARCHAR(255), Email_Subject VARCHAR(255), Email_Body VARCHAR(4000), AD_Account VARCHAR(255),
  AD_Attribute VARCHAR(255), AD_Value VARCHAR(255), Template_Asset_Type INT);
CREATE TABLE tblActionExec (nID INT, nActionID INT, nOrder INT, nStatus INT, nCompositeID INT, nTicketID INT,
  dExecStart DATETIME, dExecEnd DATETIME);

-- Action_Type: 1 HD, 2 CM, 3 Script, 4 Email, 5 Manual, 6 Approval, 7 ADChange. Event_Type: 1 provisioning, 2 de-provisioning.
INSERT INTO tblDts (nID, tName, Event_Type, Employee_ID, Action_Type, Prev_Action, Earliest_Start, Action_Status, Approval,
  Command, Email_To, Email_Subject, Email_Body, AD_Account, AD_Attribute, AD_Value, Template_Asset_Type) VALUES
  (1, 'Create account', 1, 2, 5, 0, NULL, 3, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (2, 'Order laptop', 1, 2, 1, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (3, 'Disable account', 2, 2, 7, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 'jsmith', 'description', 'Account disabled', NULL),
  (8, 'Tell the manager', 2, 2, 4, 3, NULL, NULL, NULL, NULL, 'manager@example.org', 'John Smith has left', 'His account is disabled.', NULL, NULL, NULL, NULL),
  (4, 'Wipe laptop', 2, 0, 3, 0, NULL, NULL, NULL, 'echo wiped SN-10', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (5, 'Image laptop', 1, 0, 5, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (6, 'Revoke badge', 2, 0, 4, 0, NULL, NULL, NULL, NULL, 'security@example.org', 'Badge SN-15 expired', 'Please revoke badge SN-15.', NULL, NULL, NULL, NULL),
  (7, 'Set up tablet', 1, 0, 3, 0, NULL, NULL, NULL, 'echo set up SN-16', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (9, 'Approve hire', 1, 4, 6, 0, NULL, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (10, 'Open firewall port', 1, 4, 2, 9, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (11, 'Order chair', 1, 4, 5, 0, '2099-01-01', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (12, 'Collect old laptop', 2, 0, 5, 0, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (20, 'Wipe disk', 2, 0, 3, 0, NULL, NULL, NULL, 'echo wipe disk', NULL, NULL, NULL, NULL, NULL, NULL, 2);
-- Executions under way: 1 and 2 of execution 1, approval 9 answered, 10 waits for it, 11 may not start before 2099.
INSERT INTO tblActionExec VALUES
  (1, 1, 0, 2, 1, 0, '2026-01-05', NULL), (1, 2, 0, 2, 2, 25, '2026-01-05', NULL),
  (2, 9, 0, 2, 1, 0, '2026-01-05', NULL), (2, 10, 0, 1, 2, 0, NULL, NULL), (2, 11, 0, 1, 3, 0, NULL, NULL),
  (3, 12, 0, 3, 1, 0, '2026-01-05', '2026-01-06');
