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
