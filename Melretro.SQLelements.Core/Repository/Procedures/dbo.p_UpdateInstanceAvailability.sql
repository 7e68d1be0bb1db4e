-- Records an availability check of the instance (@availability an InstanceAvailability, with
-- @availability_code the error behind it).
IF OBJECT_ID(N'dbo.p_UpdateInstanceAvailability', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstanceAvailability;
GO
CREATE PROCEDURE dbo.p_UpdateInstanceAvailability
    @instance_id       int,
    @availability      int,
    @availability_code int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.instances
    SET availability = @availability, availability_code = @availability_code, availability_date = @now
    WHERE instance_id = @instance_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.instance_availability_history (instance_id, availability, availability_code, availability_date)
        VALUES (@instance_id, @availability, @availability_code, @now);
END
GO
