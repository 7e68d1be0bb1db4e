-- The configuration of the server @server_id, or no row.
IF OBJECT_ID(N'dbo.p_GetServerConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetServerConfiguration;
GO
CREATE PROCEDURE dbo.p_GetServerConfiguration
    @server_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.server_configurations WHERE server_id = @server_id;
END
GO
