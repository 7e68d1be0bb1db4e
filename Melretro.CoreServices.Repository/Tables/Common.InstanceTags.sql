IF OBJECT_ID(N'Common.InstanceTags', N'U') IS NULL
    CREATE TABLE Common.InstanceTags
    (
        InstanceID int NOT NULL,
        TagID      int NOT NULL,
        CONSTRAINT PK_InstanceTags PRIMARY KEY (InstanceID, TagID)
    );
GO
