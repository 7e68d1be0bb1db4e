-- Deletes a server configuration.
IF OBJECT_ID(N'dbo.p_DeleteServerConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteServerConfiguration;
GO
CREATE PROCEDURE dbo.p_DeleteServerConfiguration
    @server_configuration_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.server_configurations WHERE server_configuration_id = @server_configuration_id;
END
GO
