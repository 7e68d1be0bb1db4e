-- The instance @instance_id, or no row.
IF OBJECT_ID(N'dbo.p_GetInstanceByID', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetInstanceByID;
GO
CREATE PROCEDURE dbo.p_GetInstanceByID
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.v_Instances WHERE instance_id = @instance_id;
END
GO
