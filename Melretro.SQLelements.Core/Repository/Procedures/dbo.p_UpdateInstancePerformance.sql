-- Records a performance sample of the instance.
IF OBJECT_ID(N'dbo.p_UpdateInstancePerformance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_UpdateInstancePerformance;
GO
CREATE PROCEDURE dbo.p_UpdateInstancePerformance
    @instance_id            int,
    @percent_processor_time int,
    @percent_memory         int,
    @user_connections       smallint,
    @logins_per_sec         bigint,
    @logouts_per_sec        bigint,
    @transactions           bigint
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @now datetime = GETUTCDATE();

    UPDATE dbo.instances
    SET percent_processor_time = @percent_processor_time, percent_memory = @percent_memory,
        user_connections = @user_connections, logins_per_sec = @logins_per_sec, logouts_per_sec = @logouts_per_sec,
        transactions = @transactions, performance_date = @now
    WHERE instance_id = @instance_id;

    IF @@ROWCOUNT > 0
        INSERT INTO dbo.instance_performance_history (instance_id, percent_processor_time, percent_memory, user_connections,
            logins_per_sec, logouts_per_sec, transactions, performance_date)
        VALUES (@instance_id, @percent_processor_time, @percent_memory, @user_connections, @logins_per_sec, @logouts_per_sec,
            @transactions, @now);
END
GO
