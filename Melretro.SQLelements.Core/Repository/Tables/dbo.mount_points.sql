-- The paths a volume is mounted at; removed ones keep their row with removed set.
IF OBJECT_ID(N'dbo.mount_points', N'U') IS NULL
    CREATE TABLE dbo.mount_points
    (
        mount_point_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_mount_points PRIMARY KEY,
        volume_id      int           NOT NULL,
        name           nvarchar(256) NOT NULL,
        found          datetime      NOT NULL CONSTRAINT DF_mount_points_found DEFAULT GETUTCDATE(),
        removed        datetime      NULL,
        last_update    datetime      NOT NULL CONSTRAINT DF_mount_points_last_update DEFAULT GETUTCDATE()
    );
GO
