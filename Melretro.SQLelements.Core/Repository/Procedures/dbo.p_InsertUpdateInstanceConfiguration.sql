-- Stores an sp_configure option of the instance.
IF OBJECT_ID(N'dbo.p_InsertUpdateInstanceConfiguration', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateInstanceConfiguration;
GO
CREATE PROCEDURE dbo.p_InsertUpdateInstanceConfiguration
    @instance_id      int,
    @configuration_id int,
    @name             nvarchar(35),
    @value            int,
    @minimum          int,
    @maximum          int,
    @value_in_use     int,
    @description      nvarchar(255)
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.instance_configurations
    SET name = @name, value = @value, minimum = @minimum, maximum = @maximum, value_in_use = @value_in_use,
        description = @description, last_update = GETUTCDATE()
    WHERE instance_id = @instance_id AND configuration_id = @configuration_id;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.instance_configurations (instance_id, configuration_id, name, value, minimum, maximum, value_in_use, description)
        VALUES (@instance_id, @configuration_id, @name, @value, @minimum, @maximum, @value_in_use, @description);
END
GO
