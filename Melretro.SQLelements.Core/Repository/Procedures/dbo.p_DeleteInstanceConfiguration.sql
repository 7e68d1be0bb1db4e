-- Deletes an sp_configure option the instance no longer has.
IF OBJECT_ID(N'dbo.p_DeleteInstanceConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteInstanceConfiguration;
GO
CREATE PROCEDURE dbo.p_DeleteInstanceConfiguration
    @instance_id      int,
    @configuration_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.instance_configurations WHERE instance_id = @instance_id AND configuration_id = @configuration_id;
END
GO
