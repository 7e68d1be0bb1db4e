-- The sp_configure options of the instance.
IF OBJECT_ID(N'dbo.p_GetInstanceConfigurations', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceConfigurations;
GO
CREATE PROCEDURE dbo.p_GetInstanceConfigurations
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT instance_id, configuration_id, name, value, minimum, maximum, value_in_use, description
    FROM dbo.instance_configurations
    WHERE instance_id = @instance_id
    ORDER BY name;
END
GO
