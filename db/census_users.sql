-- Users data store: people, and their jobs (one row a job in tblUser_Employment).
CREATE TABLE tblUser (nID INT PRIMARY KEY, UserName VARCHAR(255), Full_Name VARCHAR(255), First_Name VARCHAR(255),
  Last_Name VARCHAR(255), Email_1 VARCHAR(255), Employee_ID VARCHAR(50), Lunch_ID VARCHAR(50), Grade_Level VARCHAR(50),
  Home_Room VARCHAR(50), Location INT, Employment_Status INT, Job_Position INT, Job_Title INT, Department INT, Unit INT,
  End_Date DATETIME, End_Time DATETIME);
CREATE TABLE tblUser_Employment (nID INT, Job_Position INT, Job_Title INT, Department INT, Unit INT,
  Employment_Status INT, End_Date DATETIME, End_Time DATETIME);

INSERT INTO tblUser (nID, UserName, Full_Name, First_Name, Last_Name, Email_1, Employee_ID, Employment_Status, End_Date, End_Time) VALUES
  (1, 'admin', 'Census Administrator', 'Census', 'Administrator', 'admin@example.org', 'E001', 1, NULL, NULL),
  (2, 'jsmith', 'John Smith', 'John', 'Smith', 'jsmith@example.org', 'E002', 1, '2020-01-31', '1900-01-01 17:00:00'),
  (3, 'mjones', 'Mary Jones', 'Mary', 'Jones', 'mjones@example.org', 'E003', 1, NULL, NULL),
  (4, 'pbrown', 'Paul Brown', 'Paul', 'Brown', 'pbrown@example.org', 'E004', 1, NULL, NULL);
-- jsmith's only job has ended; mjones has ended one job (position 200, department 21, unit 31) and holds another.
INSERT INTO tblUser_Employment VALUES
  (2, 100, 10, 20, 30, 3, '2020-01-31', '1900-01-01 17:00:00'),
  (3, 200, 11, 21, 31, 3, '2020-01-31', '1900-01-01 17:00:00'),
  (3, 201, 11, 22, 32, 1, NULL, NULL);

-- ===== Web app (003): the users project's field definitions =====
INSERT INTO tblDtsFields (nID, tTableName, nTableDSType, tName, tCaption, nDataType, nRelationshipType, tOrigCaption) VALUES
  (1, 'tblUser', 4, 'nID', 'ID', 2, 0, ''), (2, 'tblUser', 4, 'UserName', 'User Name', 1, 0, ''), (3, 'tblUser', 4, 'Full_Name', 'Full Name', 1, 0, ''),
  (4, 'tblUser', 4, 'First_Name', 'First Name', 1, 0, ''), (5, 'tblUser', 4, 'Last_Name', 'Last Name', 1, 0, ''), (6, 'tblUser', 4, 'Email_1', 'Email', 1, 0, ''),
  (7, 'tblUser', 4, 'Employee_ID', 'Employee ID', 1, 0, ''), (8, 'tblUser', 4, 'Lunch_ID', 'Lunch ID', 1, 0, ''), (9, 'tblUser', 4, 'Grade_Level', 'Grade Level', 1, 0, ''),
  (10, 'tblUser', 4, 'Home_Room', 'Home Room', 1, 0, ''), (11, 'tblUser', 4, 'Location', 'Location', 7, 0, '');
