-- Assets project data store.
CREATE TABLE tblDtsFieldValueTables (
  tSourceTableName VARCHAR(255) NOT NULL, nDSType INT NOT NULL, nID INT, tName VARCHAR(255), tCaption VARCHAR(255),
  fChoiceOrder TINYINT(1) DEFAULT 0, fEditable TINYINT(1) DEFAULT 0, fFilterContext TINYINT(1) DEFAULT 0,
  nFilterProject INT DEFAULT 0, nType INT DEFAULT 0, nLayout INT DEFAULT 0);

-- Resources (assets and people), their actions and the employees they are assigned to.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tName VARCHAR(255), Serial_Number VARCHAR(255), Asset_Tag VARCHAR(255),
  Asset_Type INT, Location INT, Model VARCHAR(255), Manufacturer VARCHAR(255), Asset_Status INT, Status INT,
  nUsageType INT, tShowInSummary VARCHAR(5), Allocated_To_Person VARCHAR(255), To_Be_Deleted VARCHAR(5),
  LastAudit DATETIME, User_Confirmation DATETIME);
CREATE TABLE tblActRes (nActID INT, nResID INT);
CREATE TABLE tblEmpRes (nEmpID INT, nResID INT, nRoleID INT);

INSERT INTO tblDts (nID, tName, Serial_Number, Asset_Tag, Asset_Status, Status, nUsageType, tShowInSummary, Allocated_To_Person) VALUES
  (10, 'Laptop', 'SN-10', 'AT-10', 1, 2, 1, '-1', 'jsmith'),
  (11, 'Phone', 'SN-11', 'AT-11', 1, 2, 1, '-1', 'jsmith');
INSERT INTO tblActRes VALUES (4, 10), (5, 10);
INSERT INTO tblEmpRes VALUES (2, 10, 100), (2, 11, 100);
