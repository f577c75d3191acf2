-- Schema of the central database (MariaDB): a table per entity of MySql.Models, the view behind
-- Alldeviceviews, and the accounts the MQTT clients log in with. Safe to load again.
CREATE TABLE IF NOT EXISTS Users (Id VARCHAR(64) PRIMARY KEY, Code VARCHAR(255), Role INT NOT NULL DEFAULT 0,
  Password VARCHAR(128), Name VARCHAR(128), CreateTime DATETIME(6) NOT NULL, Status INT NOT NULL DEFAULT 0,
  UpdateTime DATETIME(6), Contact VARCHAR(128), Phone VARCHAR(64), Allocation VARCHAR(64), WebLogin INT,
  PrePay INT, Balance DOUBLE, Charging INT, Remark TEXT);
CREATE TABLE IF NOT EXISTS UserParents (Id VARCHAR(64) PRIMARY KEY, UserId VARCHAR(64), ParentId TEXT);
CREATE TABLE IF NOT EXISTS BalanceWarns (Id VARCHAR(64) PRIMARY KEY, UserId VARCHAR(64), Value DOUBLE NOT NULL);
CREATE TABLE IF NOT EXISTS Gprs (Id VARCHAR(64) PRIMARY KEY, Imei VARCHAR(64), Gprs VARCHAR(64), Name VARCHAR(128),
  Status VARCHAR(32), PortType VARCHAR(32));
CREATE TABLE IF NOT EXISTS GprsLogs (Id VARCHAR(64) PRIMARY KEY, GprsId VARCHAR(64), Time DATETIME(6) NOT NULL, Imei VARCHAR(64));
CREATE TABLE IF NOT EXISTS Ports (Id VARCHAR(64) PRIMARY KEY, GprsId VARCHAR(64), Number INT NOT NULL, Name VARCHAR(128));
CREATE TABLE IF NOT EXISTS DtuSystems (Id VARCHAR(64) PRIMARY KEY, PortId VARCHAR(64), Number INT NOT NULL, Name VARCHAR(128));
CREATE TABLE IF NOT EXISTS Devices (Id VARCHAR(64) PRIMARY KEY, SysId VARCHAR(64), Name VARCHAR(128), Number INT NOT NULL,
  Code VARCHAR(128), Status VARCHAR(32));
CREATE TABLE IF NOT EXISTS DeviceElects (Id VARCHAR(64) PRIMARY KEY, DevId VARCHAR(64), Time DATETIME(6) NOT NULL, ElectValue DOUBLE NOT NULL);
CREATE TABLE IF NOT EXISTS DeviceElectLogs (Id VARCHAR(64) PRIMARY KEY, DevId VARCHAR(64), DevCode VARCHAR(128), Time DATETIME(6) NOT NULL);
CREATE TABLE IF NOT EXISTS PublicDevices (Id VARCHAR(64) PRIMARY KEY, DevId VARCHAR(64), DevNum INT NOT NULL, SysCode VARCHAR(128), Type VARCHAR(32));
CREATE TABLE IF NOT EXISTS UserDevices (Id VARCHAR(64) PRIMARY KEY, UserId VARCHAR(64), DevId VARCHAR(64));
CREATE TABLE IF NOT EXISTS `Groups` (Id VARCHAR(64) PRIMARY KEY, Code VARCHAR(255), Name VARCHAR(128), Level INT NOT NULL,
  Type VARCHAR(32), ParentId VARCHAR(64));
CREATE TABLE IF NOT EXISTS GroupDevices (Id VARCHAR(64) PRIMARY KEY, GroupId VARCHAR(64), DevId VARCHAR(64), Position VARCHAR(255));
CREATE TABLE IF NOT EXISTS GroupImgs (Id VARCHAR(64) PRIMARY KEY, GroupId VARCHAR(64), Base64 LONGTEXT, Url TEXT);
CREATE TABLE IF NOT EXISTS Schedules (Id VARCHAR(64) PRIMARY KEY, Name VARCHAR(128), Status VARCHAR(32), Remark TEXT, Creator VARCHAR(64));
CREATE TABLE IF NOT EXISTS ScheduleDetails (Id VARCHAR(64) PRIMARY KEY, ScheduleId VARCHAR(64), `Key` VARCHAR(64), Value VARCHAR(64),
  Status VARCHAR(32), Remark TEXT, Name VARCHAR(128), Time VARCHAR(32), Days VARCHAR(64), TotalSeconds INT NOT NULL,
  Utcdays INT NOT NULL, Duration INT, Type VARCHAR(32), ValueEnd VARCHAR(64));
CREATE TABLE IF NOT EXISTS ScheduleDevices (Id VARCHAR(64) PRIMARY KEY, ScheduleId VARCHAR(64), DevId VARCHAR(64));
CREATE TABLE IF NOT EXISTS Centralizeds (Id VARCHAR(64) PRIMARY KEY, Name VARCHAR(128), Status VARCHAR(32), Remark TEXT, Creator VARCHAR(64));
CREATE TABLE IF NOT EXISTS CentralizedDetails (Id VARCHAR(64) PRIMARY KEY, CentralizedId VARCHAR(64), `Key` VARCHAR(64),
  Value VARCHAR(64), Status VARCHAR(32), Remark TEXT);
CREATE TABLE IF NOT EXISTS CentralizedDevices (Id VARCHAR(64) PRIMARY KEY, CentralizedId VARCHAR(64), DevId VARCHAR(64));
CREATE TABLE IF NOT EXISTS Electrovalences (Id VARCHAR(64) PRIMARY KEY, Name VARCHAR(128), UserId VARCHAR(64));
CREATE TABLE IF NOT EXISTS ElectrovalenceDetails (Id VARCHAR(64) PRIMARY KEY, ElectId VARCHAR(64), StHour INT NOT NULL,
  EtHour INT NOT NULL, ElectValue DOUBLE NOT NULL);
CREATE TABLE IF NOT EXISTS ControlLogs (Id VARCHAR(64) PRIMARY KEY, DevId VARCHAR(64), AccountId VARCHAR(64), Type VARCHAR(64),
  `Key` VARCHAR(128), OldValue TEXT, NewValue TEXT, Time DATETIME(6) NOT NULL);
CREATE TABLE IF NOT EXISTS UserLogs (Id VARCHAR(64) PRIMARY KEY, Type VARCHAR(64), Log TEXT, User VARCHAR(64), Code VARCHAR(128),
  `Key` VARCHAR(128), Value TEXT, Time DATETIME(6) NOT NULL);

CREATE OR REPLACE VIEW Alldeviceviews AS
SELECT d.Id AS DevId, d.Name AS DevName, d.Number AS DevNum, d.Code AS DevCode, d.Status AS DevStatus,
       s.Number AS SysNum, s.Name AS SysName, p.Number AS PortNum, p.Name AS PortName,
       g.Gprs AS Gprs, g.Name AS Name, g.Imei AS Imei
FROM Devices d
LEFT JOIN DtuSystems s ON s.Id = d.SysId
LEFT JOIN Ports p ON p.Id = s.PortId
LEFT JOIN Gprs g ON g.Id = p.GprsId;

-- The accounts that 007_MQTT's client and the web API's client log in to the broker with.
INSERT IGNORE INTO Users (Id, Code, Role, Password, Name, CreateTime, Status, Allocation, WebLogin)
VALUES ('mqtt-central', '<MQTT_USERNAME>', 0, '<MQTT_PASSWORD>', 'MQTT central client', NOW(6), 1, 'all', 0),
       ('mqtt-webapi', 'YOUR_MQTT_USERNAME', 0, 'YOUR_MQTT_PASSWORD', 'MQTT web API client', NOW(6), 1, 'all', 0);
-- The first web administrator: code admin, password stored as the API stores it (lowercase hex MD5, here of "admin").
INSERT IGNORE INTO Users (Id, Code, Role, Password, Name, CreateTime, Status, Allocation, WebLogin)
VALUES ('web-admin', 'admin', 0, '21232f297a57a5a743894a0e4a801fc3', 'Administrator', NOW(6), 1, 'all', 1);
