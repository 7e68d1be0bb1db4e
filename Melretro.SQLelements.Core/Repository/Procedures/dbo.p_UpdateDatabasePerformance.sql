-- Records a performance sample of the database.
IF OBJECT_ID(N'dbo.p_UpdateDatabasePerformance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateDatabasePerformance;
GO
CREATE PROCEDURE dbo.p_UpdateDatabasePerformance
    @database_id          int,
    @transactions_per_sec bigint
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.databases
    SET transactions_per_sec = @transactions_per_sec, performance_date = @now
    WHERE database_id = @database_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.database_performance_history (database_id, transactions_per_sec, performance_date)
        VALUES (@database_id, @transactions_per_sec, @now);
END
GO
