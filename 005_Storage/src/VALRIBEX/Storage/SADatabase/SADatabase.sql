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
