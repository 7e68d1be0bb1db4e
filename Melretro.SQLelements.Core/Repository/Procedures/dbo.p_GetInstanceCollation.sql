-- The server collation of the instance.
IF OBJECT_ID(N'dbo.p_GetInstanceCollation', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceCollation;
GO
CREATE PROCEDURE dbo.p_GetInstanceCollation
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT collation_name FROM dbo.instances WHERE instance_id = @instance_id;
END
GO
