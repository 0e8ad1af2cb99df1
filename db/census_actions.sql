-- Actions data store: the actions and their executions.
CREATE TABLE tblDts (nID INT PRIMARY KEY, tName VARCHAR(255), Event_Type INT, Employee_ID INT);
CREATE TABLE tblActionExec (nID INT, nActionID INT, nOrder INT, nStatus INT, nCompositeID INT);

INSERT INTO tblDts VALUES
  (1, 'Create account', 1, 2), (2, 'Order laptop', 1, 2), (3, 'Disable account', 2, 2),
  (4, 'Wipe laptop', 2, 0), (5, 'Image laptop', 1, 0);
