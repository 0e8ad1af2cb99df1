-- Help desk and change-management projects: tickets (closed when Close_Date is set).
CREATE TABLE tblDts (nID INT PRIMARY KEY, tName VARCHAR(255), Employee_ID INT, Close_Date DATETIME);
CREATE TABLE tblChange (nID INT PRIMARY KEY, tName VARCHAR(255), Employee_ID INT, Close_Date DATETIME);
INSERT INTO tblDts VALUES (1, 'Order laptop', 2, '2026-01-08');
