-- Definition data store (besides common/dts.sql): a choice table with its aliases, settings and projects.
CREATE TABLE tblLocation (nID INT PRIMARY KEY, nChoiceID INT, tName VARCHAR(255));
CREATE TABLE tblLocation_Alias (nCompositeID INT, nId INT, tName VARCHAR(255));

INSERT INTO tblLocation VALUES (1, 1, 'Head Office'), (2, 2, 'Warehouse');
INSERT INTO tblLocation_Alias VALUES (1, 1, 'HQ'), (2, 1, 'Main Office'), (3, 2, 'Depot');
INSERT INTO tblDtsFieldValueTables (tSourceTableName, nDSType, nID, tName, tCaption, fChoiceOrder, nType)
  VALUES ('tblLocation', 64, 1, 'Location', 'Location', 1, 1);
INSERT INTO tblDtsFields (nID, tTableName, nTableDSType, tName, nDataViewID, nDataType, nDataSize, tCaption,
  tFieldValuesTable, nValueTableDSType, nRelationshipType, tOrigCaption)
  VALUES (101, 'tblDts', 1, 'Location', 1, 7, 3, 'Location', 'tblLocation', 64, 0, ''),
         (102, 'tblDts', 1, 'Serial Number', 1, 1, 50, 'Serial No.', NULL, 0, 0, 'SerialNumber');

-- Settings, projects and the data stores of each project.
CREATE TABLE tblSettings (tName VARCHAR(255) PRIMARY KEY, tValue VARCHAR(1000));
CREATE TABLE tblProjects (nID INT PRIMARY KEY, tName VARCHAR(255), nTemplateID INT, tTable VARCHAR(255), nTableDSType INT);
CREATE TABLE tblProjectDataStores (nProjectID INT, nDSType INT, tDatabase VARCHAR(255));

INSERT INTO tblProjects VALUES (8, 'Users', 8, 'tblUser', 4), (15, 'Assets', 15, 'tblDts', 2);
INSERT INTO tblProjectDataStores VALUES (8, 1, 'census_users'), (15, 1, 'census_assets'), (15, 2, 'census_assets'), (15, 8, 'census_actions');
INSERT INTO tblProjects VALUES (31, 'Change Management', 0, 'tblChange', 1);
INSERT INTO tblProjectDataStores VALUES (31, 1, 'census_helpdesk');
-- The action engine's settings (WebSessionPath, the census session file's folder, is set by start.sh).
INSERT INTO tblSettings VALUES ('HDProjectName', 'Help Desk'), ('CMProjectName', 'Change Management'), ('WebToolsUser', 'admin'),
  ('SMTPServer', '127.0.0.1'), ('SMTPPort', '2525'), ('EmailFrom', 'census@example.org'),
  ('ADServerPath', 'LDAP://127.0.0.1:3890/dc=census,dc=test'), ('ADUser', 'cn=admin,dc=census,dc=test'), ('ADPassword', 'census'),
  ('HGHRITSetDeprovisionedPhysAssetDelete', 'Y');

-- ===== Web app (003): settings, the Help Desk project, web views and their attributes, view sessions, display pictures =====
INSERT IGNORE INTO tblSettings VALUES ('GoogleClientID', 'census-web.apps.example.org'), ('MSAzureAuthEnabled', '1'), ('DefaultLang', 'de-DE_EDU');
INSERT INTO tblProjects VALUES (30, 'Help Desk', 1, 'tblDts', 1);
INSERT INTO tblProjectDataStores VALUES (30, 1, 'census_helpdesk');

CREATE TABLE tblWebViews (nID INT PRIMARY KEY, tName VARCHAR(255), tURL VARCHAR(255));
CREATE TABLE tblWebViewAttributes (nViewID INT, tName VARCHAR(255), tValue VARCHAR(2000));
CREATE TABLE tblViewSessions (nID INT PRIMARY KEY, tToken VARCHAR(255), tUser VARCHAR(255), tProject VARCHAR(255), nViewID INT);
CREATE TABLE tblDisplayPics (nProjectID INT, nViewID INT, nRecordID INT, tPath VARCHAR(255));

INSERT INTO tblWebViews VALUES (1, 'Resources', '/connect/views/resources.asp'), (2, 'Tickets', '/connect/views/tickets.asp');
INSERT INTO tblWebViewAttributes VALUES
  (1, 'SrvFldSQL', 'SELECT [tName], [Serial_Number], [Asset_Tag] FROM [tblDts] WHERE [nID] = %1'),
  (1, 'SrvFldList', '<res><name>[tName]</name><sn>[Serial_Number]</sn><tag>[Asset_Tag]</tag></res>');
-- The token of state "abc" (its SHA-1).
INSERT INTO tblViewSessions VALUES (1, 'a9993e364706816aba3e25717850c26c9cd0d89d', 'jsmith', 'Help Desk', 1);
INSERT INTO tblDisplayPics VALUES (30, 0, 20, 'Content/census.png'), (30, 1, 21, 'https://pics.example.org/phone.png');

-- ===== Sign-in (003 AuthCallback, GSuite, MSAuth): the sign-in and directory server (servers/signin.py), external logons, the MDM project =====
INSERT INTO tblSettings VALUES ('GoogleClientSecret', 'census-secret'), ('GoogleAuthURL', 'http://127.0.0.1:8930/o/oauth2/auth'),
  ('GoogleTokenURL', 'http://127.0.0.1:8930/token'), ('GoogleDirectoryURL', 'http://127.0.0.1:8930/'),
  ('MSAuthority', 'http://127.0.0.1:8930/ms/'), ('AzureAuthEnabled', '1');
CREATE TABLE tblExternalLogons (tLogonID VARCHAR(64) PRIMARY KEY, tUserName VARCHAR(255), tClientAddress VARCHAR(64));
INSERT INTO tblProjects VALUES (20, 'MDM', 20, 'tblMDMDevices', 64);
CREATE TABLE tblMDMDevices (nID INT PRIMARY KEY, tName VARCHAR(255), Device_ID VARCHAR(255), Serial_Number VARCHAR(255), Org_Unit VARCHAR(255), Status VARCHAR(50));

-- Mail integration (MqMailCheck): the features of projects, the Service Desk project and its issues,
-- its mail integrations (POP3 box, password by setting name, target fields) and the e-mails each has seen
-- (nStatus 0 unprocessed, 1 processed, 2 failed).
CREATE TABLE tblProjectFeatures (nProjectID INT, nFeature INT);
CREATE TABLE tblIssues (nID INT PRIMARY KEY, Subject VARCHAR(255), Description VARCHAR(4000), Requester VARCHAR(255));
CREATE TABLE tblMailIntegrations (nID INT PRIMARY KEY, nProjectID INT, tName VARCHAR(255), tEMailAddress VARCHAR(255),
  tPopHost VARCHAR(255), nPopPort INT, tPopUser VARCHAR(255), tPasswordSetting VARCHAR(255), fEnabled TINYINT(1),
  dTimeStamp DATETIME, nSubjectField INT, nBodyField INT, nSenderField INT);
CREATE TABLE tblRecentlySeenEmails (nIntegrationID INT, tUID VARCHAR(255), dMessageDate DATETIME, dUTCDate DATETIME, nStatus INT);

INSERT INTO tblProjects VALUES (1, 'Service Desk', 0, 'tblIssues', 1);
INSERT INTO tblProjectFeatures VALUES (1, 1);
INSERT INTO tblDtsFields (nID, tTableName, nTableDSType, tName, nDataViewID, nDataType, nDataSize, tCaption, nRelationshipType)
  VALUES (201, 'tblIssues', 1, 'Subject', 1, 1, 255, 'Subject', 0), (202, 'tblIssues', 1, 'Description', 1, 1, 4000, 'Description', 0),
         (203, 'tblIssues', 1, 'Requester', 1, 1, 255, 'Requester', 0);
INSERT INTO tblSettings VALUES ('PopagentPopRooMinutes', '1'), ('HelpDeskMailPassword', 'secret');
INSERT INTO tblMailIntegrations VALUES
  (1, 1, 'Service Desk mail', 'helpdesk@example.org', '127.0.0.1', 11110, 'helpdesk', 'HelpDeskMailPassword', 1, '2025-01-01 00:00:00', 201, 202, 203);
