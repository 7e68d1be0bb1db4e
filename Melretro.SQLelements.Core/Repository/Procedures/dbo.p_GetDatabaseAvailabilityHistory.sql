-- The availability checks of the database kept in the repository, oldest first.
IF OBJECT_ID(N'dbo.p_GetDatabaseAvailabilityHistory', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetDatabaseAvailabilityHistory;
GO
CREATE PROCEDURE dbo.p_GetDatabaseAvailabilityHistory
    @database_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT database_availability_history_id, database_id, availability, status, availability_date
    FROM dbo.database_availability_history
    WHERE database_id = @database_id
    ORDER BY availability_date, database_availability_history_id;
END
GO
