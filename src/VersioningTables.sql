CREATE TABLE [versioning_DBObjectsVersions] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(256) NOT NULL,
    [Schema] NVARCHAR(256) NOT NULL,
    [Type] NVARCHAR(64) NOT NULL,
    [EventType] NVARCHAR(64) NOT NULL,
    [Client] NVARCHAR(256) NULL,
    [DateModified] DATETIME NOT NULL
);

CREATE TABLE [versioning_DBObjectsVersionsContent] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DBObjectVersionsID] INT NOT NULL,
    [Text] NVARCHAR(MAX) NULL
);
