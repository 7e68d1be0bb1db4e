-- One instance, one row per application link (v_Instances columns; no row when unknown).
IF OBJECT_ID(N'Common.p_GetInstance', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetInstance;
GO
CREATE PROCEDURE Common.p_GetInstance
    @InstanceID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT *
    FROM Common.v_Instances
    WHERE ID = @InstanceID
    ORDER BY AppID;
END
GO
