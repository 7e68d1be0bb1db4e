-- Adds a TCP port for the discovery to probe, or turns a known one on or off.
IF OBJECT_ID(N'dbo.p_InsertUpdateDiscoverPort', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDiscoverPort;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDiscoverPort
    @port    int,
    @enabled bit
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.discover_ports SET enabled = @enabled WHERE port = @port;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.discover_ports (port, enabled) VALUES (@port, @enabled);
END
GO
