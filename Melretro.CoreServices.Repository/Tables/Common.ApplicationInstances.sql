-- How an application treats an instance; an application's own instances are the managed ones.
IF OBJECT_ID(N'Common.ApplicationInstances', N'U') IS NULL
    CREATE TABLE Common.ApplicationInstances
    (
        AppID         int      NOT NULL,
        InstanceID    int      NOT NULL,
        IsManaged     bit      NOT NULL CONSTRAINT DF_ApplicationInstances_IsManaged DEFAULT 0,
        IsIgnored     bit      NOT NULL CONSTRAINT DF_ApplicationInstances_IsIgnored DEFAULT 0,
        UTCRegistered datetime NOT NULL CONSTRAINT DF_ApplicationInstances_UTCRegistered DEFAULT GETUTCDATE(),
        CONSTRAINT PK_ApplicationInstances PRIMARY KEY (AppID, InstanceID)
    );
GO
