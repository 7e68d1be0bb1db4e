-- Records the same availability (e.g. instance down) for every database of the instance that
-- is not removed, as its availability and its state.
IF OBJECT_ID(N'dbo.p_UpdateDatabaseAvailabilityAll', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDatabaseAvailabilityAll;
GO
CREATE PROCEDURE dbo.p_UpdateDatabaseAvailabilityAll
    @instance_id  int,
    @availability int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.databases
    SET availability = @availability, state = @availability, availability_date = @now
    WHERE instance_id = @instance_id AND removed IS NULL;

    INSERT INTO dbo.database_availability_history (database_id, availability, status, availability_date)
    SELECT database_id, @availability, status, @now
    FROM dbo.databases
    WHERE instance_id = @instance_id AND removed IS NULL;
END
GO
