-- Records an availability check of the database (@availability a DatabaseAvailability,
-- @status its DatabaseStatus flags); the availability is also the database's state, which the
-- database state alert reads.
IF OBJECT_ID(N'dbo.p_UpdateDatabaseAvailability', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDatabaseAvailability;
GO
CREATE PROCEDURE dbo.p_UpdateDatabaseAvailability
    @database_id  int,
    @availability int,
    @status       int
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.databases
    SET availability = @availability, state = @availability, status = @status, availability_date = @now
    WHERE database_id = @database_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.database_availability_history (database_id, availability, status, availability_date)
        VALUES (@database_id, @availability, @status, @now);
END
GO
