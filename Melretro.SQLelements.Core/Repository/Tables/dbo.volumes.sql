-- The volumes of an instance's host, by name; removed ones keep their row with removed set. The
-- row holds the latest capacity and IO sample, the *_history tables the earlier ones.
IF OBJECT_ID(N'dbo.volumes', N'U') IS NULL
    CREATE TABLE dbo.volumes
    (
        volume_id         int IDENTITY(1,1) NOT NULL CONSTRAINT PK_volumes PRIMARY KEY,
        instance_id       int            NOT NULL,
        name              nvarchar(256)  NOT NULL,
        device_id         nvarchar(256)  NULL,
        drive_letter      nvarchar(5)    NULL,
        drive_type        int            NULL,
        capacity          bigint         NULL,
        free_space        bigint         NULL,
        system_name       nvarchar(256)  NULL,
        reads_per_sec     bigint         NULL,
        writes_per_sec    bigint         NULL,
        avg_queue_length  decimal(20,0)  NULL,
        percent_disk_time decimal(20,0)  NULL,
        percent_idle_time decimal(20,0)  NULL,
        io_date           datetime       NULL,
        found             datetime       NOT NULL CONSTRAINT DF_volumes_found DEFAULT GETUTCDATE(),
        removed           datetime       NULL,
        last_update       datetime       NOT NULL CONSTRAINT DF_volumes_last_update DEFAULT GETUTCDATE()
    );
GO
