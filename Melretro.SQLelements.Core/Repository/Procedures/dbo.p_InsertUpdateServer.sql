-- Adds the server named @name or takes the new DNS name and domain of the existing one; returns
-- its id.
IF OBJECT_ID(N'dbo.p_InsertUpdateServer', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateServer;
GO
CREATE PROCEDURE dbo.p_InsertUpdateServer
    @name          nvarchar(256),
    @dns_host_name nvarchar(256) = NULL,
    @domain        nvarchar(256) = NULL,
    @server_id     int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @server_id = NULL;
    SELECT @server_id = server_id FROM dbo.servers WHERE name = @name;

    IF @server_id IS NULL
    BEGIN
        INSERT INTO dbo.servers (name, dns_host_name, domain) VALUES (@name, @dns_host_name, @domain);
        SET @server_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.servers
        SET dns_host_name = @dns_host_name, domain = @domain, last_update = GETUTCDATE()
        WHERE server_id = @server_id;
END
GO
