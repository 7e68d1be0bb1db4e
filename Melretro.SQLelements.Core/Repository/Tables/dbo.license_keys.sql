-- The licence keys entered; the latest one is the licence in force.
IF OBJECT_ID(N'dbo.license_keys', N'U') IS NULL
    CREATE TABLE dbo.license_keys
    (
        license_id     int IDENTITY(1,1) NOT NULL CONSTRAINT PK_license_keys PRIMARY KEY,
        license_key    nvarchar(50) NOT NULL,
        date_added_utc datetime     NOT NULL CONSTRAINT DF_license_keys_date_added_utc DEFAULT GETUTCDATE()
    );
GO
