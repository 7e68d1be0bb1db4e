-- The network adapters of an instance's host; removed ones keep their row with removed set. The
-- row holds the latest IO sample, network_io_history the earlier ones.
IF OBJECT_ID(N'dbo.network_adapters', N'U') IS NULL
    CREATE TABLE dbo.network_adapters
    (
        network_adapter_id   int IDENTITY(1,1) NOT NULL CONSTRAINT PK_network_adapters PRIMARY KEY,
        instance_id          int           NOT NULL,
        server_id            int           NULL,
        name                 nvarchar(256) NOT NULL,
        ip_addresses         nvarchar(max) NULL,
        bytes_sent_per_sec   bigint        NULL,
        bytes_rec_per_sec    bigint        NULL,
        packets_sent_per_sec bigint        NULL,
        packets_rec_per_sec  bigint        NULL,
        io_date              datetime      NULL,
        found                datetime      NOT NULL CONSTRAINT DF_network_adapters_found DEFAULT GETUTCDATE(),
        removed              datetime      NULL,
        last_update          datetime      NOT NULL CONSTRAINT DF_network_adapters_last_update DEFAULT GETUTCDATE()
    );
GO
