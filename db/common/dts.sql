-- In every database: the field definitions of its projects and the registry of choice tables.
CREATE TABLE tblDtsFieldValueTables (
  tSourceTableName VARCHAR(255) NOT NULL, nDSType INT NOT NULL, nID INT, tName VARCHAR(255), tCaption VARCHAR(255),
  fChoiceOrder TINYINT(1) DEFAULT 0, fEditable TINYINT(1) DEFAULT 0, fFilterContext TINYINT(1) DEFAULT 0,
  nFilterProject INT DEFAULT 0, nType INT DEFAULT 0, nLayout INT DEFAULT 0);

CREATE TABLE tblDtsFields (
  nID INT PRIMARY KEY, tTableName VARCHAR(255), nTableDSType INT, tName VARCHAR(255), nDataViewID INT, nDataType INT,
  nDataSize INT, tCaption VARCHAR(255), fChoiceOrder TINYINT(1) DEFAULT 0, fRequired TINYINT(1) DEFAULT 0,
  tFieldValuesTable VARCHAR(255), nValueTableDSType INT, fEnabled TINYINT(1) DEFAULT 1, fKeepHistory TINYINT(1) DEFAULT 0,
  fCanQueryBy TINYINT(1) DEFAULT 0, fEditable TINYINT(1) DEFAULT 1, fVisible TINYINT(1) DEFAULT 1, nRelatedField INT,
  tLabelCaption VARCHAR(255), tAliasSourceTable VARCHAR(255), tBoundControlName VARCHAR(255), nDestinationTabID INT,
  tWhere VARCHAR(1000), fIncludeInDefaultReports TINYINT(1) DEFAULT 0, nRelationshipType INT, nContainerType INT,
  nControlType INT, tValueTableIDFld VARCHAR(255), tValueTableNameFld VARCHAR(255), tOrigCaption VARCHAR(255));
