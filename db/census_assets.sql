-- Assets project data store: its field definitions (common/dts.sql), resources (assets and people), their actions and the employees they are assigned to.
-- Status is the provisioning status; Asset_Status the allocation.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tName VARCHAR(255), Serial_Number VARCHAR(255), Asset_Tag VARCHAR(255),
  Asset_Type INT, Location INT, Model VARCHAR(255), Manufacturer VARCHAR(255), Asset_Status INT, Status INT,
  nUsageType INT, tShowInSummary VARCHAR(5), Allocated_To_Person VARCHAR(255), To_Be_Deleted VARCHAR(5),
  LastAudit DATETIME, User_Confirmation DATETIME, Expiration_Date DATETIME, Request_Type INT,
  Deprov_Request_Reason VARCHAR(255), Deprov_Request_Date VARCHAR(255));
CREATE TABLE Asset_Sub_Status (nID INT PRIMARY KEY, Asset_Sub_Status INT);
CREATE TABLE tblActRes (nActID INT, nResID INT);
CREATE TABLE tblEmpRes (nEmpID INT, nResID INT, nRoleID INT);

INSERT INTO tblDtsFields (nID, tTableName, nTableDSType, tName, nRelationshipType, tWhere) VALUES
  (20, 'tblDts', 2, 'Deprov_Request_Reason', 0, NULL), (21, 'tblDts', 2, 'Deprov_Request_Date', 0, NULL),
  (30, 'Asset_Sub_Status', 2, 'Asset_Sub_Status', 1, NULL),
  (31, 'Visible_Request_Fields', 2, 'Visible_Request_Fields', 1, ' WHERE [nID] IN (20, 21)');

INSERT INTO tblDts (nID, tName, Serial_Number, Asset_Tag, Asset_Type, Asset_Status, Status, nUsageType, tShowInSummary,
  Allocated_To_Person, Expiration_Date, Request_Type, Deprov_Request_Reason) VALUES
  (10, 'Laptop', 'SN-10', 'AT-10', 1, 1, 2, 1, '-1', 'jsmith', NULL, NULL, NULL),
  (11, 'Phone', 'SN-11', 'AT-11', 2, 1, 2, 1, '-1', 'jsmith', NULL, NULL, NULL),
  (12, 'Old laptop', 'SN-12', 'AT-12', 1, 1, 4, 1, '-1', 'jsmith', NULL, NULL, 'Leaver'),
  (13, 'Desk phone', 'SN-13', 'AT-13', 2, 1, 2, 1, '-1', 'mjones', NULL, NULL, 'Leaver'),
  (14, 'Monitor', 'SN-14', 'AT-14', 3, 1, 2, 1, '-1', 'mjones', NULL, NULL, NULL),
  (15, 'Badge', 'SN-15', 'AT-15', 3, 1, 2, 1, '-1', 'pbrown', '2020-06-30', NULL, NULL),
  (16, 'Tablet', 'SN-16', 'AT-16', 3, 1, 1, 1, '-1', 'pbrown', NULL, 1, NULL);
INSERT INTO Asset_Sub_Status VALUES (10, 1), (11, 1), (12, 1), (13, 2), (14, 1), (15, 2), (16, 1);
INSERT INTO tblActRes VALUES (4, 10), (5, 10), (12, 12), (6, 15), (7, 16);
INSERT INTO tblEmpRes VALUES (2, 10, 100), (2, 11, 100), (2, 12, 100), (3, 13, 200), (3, 14, 201), (4, 15, 300), (4, 16, 300);
