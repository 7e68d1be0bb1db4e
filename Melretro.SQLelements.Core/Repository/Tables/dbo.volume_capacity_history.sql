-- One row per capacity sample of a volume.
IF OBJECT_ID(N'dbo.volume_capacity_history', N'U') IS NULL
    CREATE TABLE dbo.volume_capacity_history
    (
        volume_capacity_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_volume_capacity_history PRIMARY KEY,
        volume_id   int      NOT NULL,
        capacity    bigint   NOT NULL,
        free_space  bigint   NOT NULL,
        [timestamp] datetime NOT NULL CONSTRAINT DF_volume_capacity_history_timestamp DEFAULT GETUTCDATE()
    );
GO
