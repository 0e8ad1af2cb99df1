-- Help Desk project (IssueMgr) data store: its records (resources and tickets; a ticket is closed when Close_Date is set),
-- field definitions, saved queries and layouts; and the change-management project's tickets.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tName VARCHAR(255), Serial_Number VARCHAR(255), Asset_Tag VARCHAR(255), Location INT,
  LastAudit DATETIME, User_Confirmation DATETIME, Employee_ID INT, Close_Date DATETIME);
CREATE TABLE tblChange (nID INT PRIMARY KEY, tName VARCHAR(255), Employee_ID INT, Close_Date DATETIME);
CREATE TABLE tblQueries (nID INT PRIMARY KEY, tName VARCHAR(255), tWhere VARCHAR(1000), tFields VARCHAR(255));
CREATE TABLE tblLayouts (nID INT PRIMARY KEY, tFields VARCHAR(255));

INSERT INTO tblDts (nID, tName, Serial_Number, Asset_Tag, Location) VALUES
  (20, 'Laptop <Dell> & dock', 'SN-20', 'AT-20', 1), (21, 'Phone', 'SN-21', 'AT-21', 1),
  (22, 'Printer', 'SN-22', 'AT-22', 2), (23, 'Scanner', 'SN-23', 'AT-23', 2), (24, 'Projector', 'SN-24', 'AT-24', 2);
INSERT INTO tblDtsFields (nID, tTableName, nTableDSType, tName, tCaption, nDataType, tFieldValuesTable, nValueTableDSType, nRelationshipType, tOrigCaption) VALUES
  (1, 'tblDts', 1, 'nID', 'ID', 2, NULL, 0, 0, ''), (2, 'tblDts', 1, 'tName', 'Name', 1, NULL, 0, 0, ''),
  (3, 'tblDts', 1, 'Serial_Number', 'Serial Number', 1, NULL, 0, 0, 'SerialNumber'), (4, 'tblDts', 1, 'Asset_Tag', 'Asset Tag', 1, NULL, 0, 0, 'AssetTag'),
  (6, 'tblDts', 1, 'Location', 'Location', 7, 'tblLocation', 64, 0, ''), (13, 'tblDts', 1, 'LastAudit', 'Last Audit', 5, NULL, 0, 0, ''),
  (14, 'tblDts', 1, 'User_Confirmation', 'User Confirmation', 5, NULL, 0, 0, '');
INSERT INTO tblQueries VALUES (1, 'At the head office', '[Location] = 1', '1,2,3'), (2, 'All', '', '1,2,6');
INSERT INTO tblLayouts VALUES (1, '2,4');
INSERT INTO tblDts (nID, tName, Employee_ID, Close_Date) VALUES (25, 'Order laptop', 2, '2026-01-08');
