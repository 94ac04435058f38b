-- The SA database (Data Source=|DataDirectory|\Database\SADatabase.sdf): the tables SADatabase.CreateEmptyDatabase() writes, in
-- SQLite's words (identity keys as INTEGER PRIMARY KEY AUTOINCREMENT), with Objects.ObjectType that AmplifierSVTableBasic reads
-- and Objects.ObjectAddress nullable (null: the device's virtual device). The build makes the file from this script.
CREATE TABLE Bandpasses (BandpassId INTEGER PRIMARY KEY AUTOINCREMENT, Label nvarchar(100) NOT NULL, RackId int NOT NULL);
CREATE TABLE Devices (DeviceId INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(100) NOT NULL);
CREATE TABLE LookupTable (LookupId INTEGER PRIMARY KEY AUTOINCREMENT, NumOfDevices smallint NOT NULL, ModelsInCircuits nvarchar(100) NOT NULL, RackId int NOT NULL);
CREATE TABLE Modes (ModeId INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(100) NOT NULL);
CREATE TABLE Positions (PositionId INTEGER PRIMARY KEY AUTOINCREMENT, AboveDeviceId int NOT NULL, BelowDeviceId int NOT NULL);
CREATE TABLE RackConfig (RackConfigId INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(100) NOT NULL, AmpCount int NOT NULL);
CREATE TABLE Racks (RackId INTEGER PRIMARY KEY AUTOINCREMENT, DeviceId int NOT NULL, ModeId int NOT NULL, SubModeId int NOT NULL, RackSetup nvarchar(100) NOT NULL, RackConfigId int NOT NULL);
CREATE TABLE SubModes (SubModeId INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(100) NOT NULL);
CREATE TABLE ClassObjectAssociations (AssociationId INTEGER PRIMARY KEY AUTOINCREMENT, ClassId int NOT NULL, ObjectId int NOT NULL);
CREATE TABLE Filters (FilterId INTEGER PRIMARY KEY AUTOINCREMENT, FilterNumber int NOT NULL, Enable int, Frequency int, Q int, Slope int, Gain int, Type int);
CREATE TABLE ObjectFilterAssociations (AssociationId INTEGER PRIMARY KEY AUTOINCREMENT, ObjectId int NOT NULL, FilterId int NOT NULL);
CREATE TABLE Objects (ObjectId INTEGER PRIMARY KEY AUTOINCREMENT, ObjectAddress int, ChannelNumber int NOT NULL, Bypass8 int, Bypass16 int, ObjectType int NOT NULL);
CREATE TABLE InputClip (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE InputMeter (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE LimitLed (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE LoadLed (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE OutputClip (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE OutputLevel (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE OutputMeter (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE OutputPeakMeter (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE OutputMute (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE ReadyLed (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE TempLed (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
CREATE TABLE AC (ObjectId int NOT NULL PRIMARY KEY, Value int NOT NULL);
-- The rows the line arrays and ground stacks of the plug-in's products look up: the passive StubSpeaker (an array model)
-- and StubSub (a ground-stack model), each for 4 amps, discrete subs, in Nominal (two boxes a circuit) and
-- Economy (all boxes on one circuit; no rows for High Performance); and the EQ object of StubAmp (class 0x5301 = 21249) on its output channel 1: virtual
-- device 1, object 3 ((1 << 24) | 3), ten filters whose enable, frequency, gain and Q are its state variables 4f .. 4f+3.
INSERT INTO Devices (DeviceId, Name) VALUES (1, 'StubSpeaker'), (2, 'StubSub');
INSERT INTO Modes (ModeId, Name) VALUES (1, 'Economy'), (2, 'Nominal');
INSERT INTO SubModes (SubModeId, Name) VALUES (1, 'Discrete');
INSERT INTO RackConfig (RackConfigId, Name, AmpCount) VALUES (1, '4 Amps', 4);
INSERT INTO Racks (RackId, DeviceId, ModeId, SubModeId, RackSetup, RackConfigId) VALUES
  (1, 1, 2, 1, 'StubAmp_StubAmp_StubAmp_StubAmp', 1), (2, 1, 1, 1, 'StubAmp_StubAmp', 1), (3, 2, 2, 1, 'StubAmp_StubAmp', 1);
INSERT INTO Bandpasses (Label, RackId) VALUES ('H', 1), ('H', 2), ('S1', 3);
INSERT INTO LookupTable (NumOfDevices, ModelsInCircuits, RackId) VALUES
  (1, '1', 1), (2, '2', 1), (3, '2_1', 1), (4, '2_2', 1), (5, '2_2_1', 1), (6, '2_2_2', 1),
  (1, '1', 2), (2, '2', 2), (3, '3', 2), (4, '4', 2), (5, '5', 2), (6, '6', 2),
  (1, '1', 3), (2, '2', 3), (3, '2_1', 3), (4, '2_2', 3);
INSERT INTO Objects (ObjectId, ObjectAddress, ChannelNumber, Bypass8, Bypass16, ObjectType) VALUES (1, 16777219, 1, NULL, NULL, 1);
INSERT INTO ClassObjectAssociations (ClassId, ObjectId) VALUES (21249, 1);
WITH RECURSIVE f(n) AS (SELECT 0 UNION ALL SELECT n + 1 FROM f WHERE n < 9)
INSERT INTO Filters (FilterId, FilterNumber, Enable, Frequency, Q, Slope, Gain, Type) SELECT n + 1, n + 1, 4 * n, 4 * n + 1, 4 * n + 3, NULL, 4 * n + 2, NULL FROM f;
INSERT INTO ObjectFilterAssociations (ObjectId, FilterId) SELECT 1, FilterId FROM Filters;
