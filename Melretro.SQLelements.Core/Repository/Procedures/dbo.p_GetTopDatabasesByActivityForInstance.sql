-- The @count busiest databases (transactions per second) of the instance (NULL: of the
-- instances monitored).
IF OBJECT_ID(N'dbo.p_GetTopDatabasesByActivityForInstance', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetTopDatabasesByActivityForInstance;
GO
CREATE PROCEDURE dbo.p_GetTopDatabasesByActivityForInstance
    @instance_id int,
    @count       int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (@count) * FROM dbo.v_DatabaseSummaries WHERE @instance_id IS NULL OR instance_id = @instance_id
    ORDER BY ISNULL(transactions_per_sec, 0) DESC, name;
END
GO
