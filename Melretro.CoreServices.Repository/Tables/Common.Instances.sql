-- SQL Server instances known to any application; names are kept upper case.
IF OBJECT_ID(N'Common.Instances', N'U') IS NULL
    CREATE TABLE Common.Instances
    (
        ID           int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Instances PRIMARY KEY,
        Name         nvarchar(256)  NOT NULL CONSTRAINT UQ_Instances_Name UNIQUE,
        [Rank]       int            NOT NULL CONSTRAINT DF_Instances_Rank DEFAULT 0,
        UTCFirstSeen datetime       NOT NULL,
        UTCLastSeen  datetime       NOT NULL,
        [Owner]      nvarchar(256)  NULL,
        Location     nvarchar(256)  NULL,
        Comments     nvarchar(2000) NULL
    );
GO
