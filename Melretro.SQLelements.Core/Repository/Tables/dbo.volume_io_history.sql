-- One row per IO sample of a volume.
IF OBJECT_ID(N'dbo.volume_io_history', N'U') IS NULL
    CREATE TABLE dbo.volume_io_history
    (
        volume_io_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_volume_io_history PRIMARY KEY,
        volume_id         int           NOT NULL,
        reads_per_sec     bigint        NOT NULL,
        writes_per_sec    bigint        NOT NULL,
        avg_queue_length  decimal(20,0) NOT NULL,
        percent_disk_time decimal(20,0) NOT NULL,
        percent_idle_time decimal(20,0) NOT NULL,
        io_date           datetime      NOT NULL
    );
GO
