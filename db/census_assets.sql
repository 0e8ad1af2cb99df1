-- Assets project data store.
CREATE TABLE tblDtsFieldValueTables (
  tSourceTableName VARCHAR(255) NOT NULL, nDSType INT NOT NULL, nID INT, tName VARCHAR(255), tCaption VARCHAR(255),
  fChoiceOrder TINYINT(1) DEFAULT 0, fEditable TINYINT(1) DEFAULT 0, fFilterContext TINYINT(1) DEFAULT 0,
  nFilterProject INT DEFAULT 0, nType INT DEFAULT 0, nLayout INT DEFAULT 0);
