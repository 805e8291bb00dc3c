-- Stands in for Microsoft SQL Server's GTNExpert database: the tables and views the synchronization service names, in SQLite.
-- Row versions (rowversion columns) are integers taken from one counter for the whole database.
CREATE TABLE RowVersion (Value integer NOT NULL);
INSERT INTO RowVersion VALUES (0);

CREATE TABLE dbVersionSet (Version int, RegionCode int, InspectorateCode int);
INSERT INTO dbVersionSet VALUES (1, 1, 1);

CREATE TABLE RegionOptionSet (Id bigint PRIMARY KEY, OptionType_Id bigint NOT NULL UNIQUE, ValueData nvarchar,
    UpdateTimestamp rowversion, ReplicateTimestamp binary(8));

CREATE TABLE LogDeleteSet (Id bigint PRIMARY KEY, TableName nvarchar(255), RecordDeletedId bigint, Inspectorate_Id bigint,
    DeleteDate datetime2, UpdateTimestamp rowversion, ReplicateTimestamp binary(8));

CREATE TABLE SynchronizationLogSet (Id integer PRIMARY KEY, RecordDate datetime2, RecordText nvarchar,
    SynchronizationLogType_Id bigint, Inspectorate_Id bigint);

CREATE TABLE DisableTriggersSet (disable bit);

CREATE VIEW fnReplicationRegionOptionSetData AS SELECT * FROM RegionOptionSet;
CREATE VIEW fnReplicationLogDeleteSetData AS SELECT * FROM LogDeleteSet;

CREATE TRIGGER RegionOptionSetInsert AFTER INSERT ON RegionOptionSet BEGIN
    UPDATE RowVersion SET Value = Value + 1;
    UPDATE RegionOptionSet SET UpdateTimestamp = (SELECT Value FROM RowVersion) WHERE Id = NEW.Id;
END;
CREATE TRIGGER RegionOptionSetUpdate AFTER UPDATE ON RegionOptionSet WHEN NEW.UpdateTimestamp IS OLD.UpdateTimestamp BEGIN
    UPDATE RowVersion SET Value = Value + 1;
    UPDATE RegionOptionSet SET UpdateTimestamp = (SELECT Value FROM RowVersion) WHERE Id = NEW.Id;
END;
CREATE TRIGGER LogDeleteSetInsert AFTER INSERT ON LogDeleteSet BEGIN
    UPDATE RowVersion SET Value = Value + 1;
    UPDATE LogDeleteSet SET UpdateTimestamp = (SELECT Value FROM RowVersion) WHERE Id = NEW.Id;
END;
CREATE TRIGGER LogDeleteSetUpdate AFTER UPDATE ON LogDeleteSet WHEN NEW.UpdateTimestamp IS OLD.UpdateTimestamp BEGIN
    UPDATE RowVersion SET Value = Value + 1;
    UPDATE LogDeleteSet SET UpdateTimestamp = (SELECT Value FROM RowVersion) WHERE Id = NEW.Id;
END;
