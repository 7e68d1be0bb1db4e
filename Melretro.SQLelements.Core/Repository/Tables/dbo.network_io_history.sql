-- One row per IO sample of a network adapter.
IF OBJECT_ID(N'dbo.network_io_history', N'U') IS NULL
    CREATE TABLE dbo.network_io_history
    (
        network_io_history_id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_network_io_history PRIMARY KEY,
        network_adapter_id   int      NOT NULL,
        bytes_sent_per_sec   bigint   NOT NULL,
        bytes_rec_per_sec    bigint   NOT NULL,
        packets_sent_per_sec bigint   NOT NULL,
        packets_rec_per_sec  bigint   NOT NULL,
        io_date              datetime NOT NULL
    );
GO
