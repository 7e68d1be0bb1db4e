-- One application (no row when unknown or deleted).
IF OBJECT_ID(N'Common.p_GetApplicationForId', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationForId;
GO
CREATE PROCEDURE Common.p_GetApplicationForId
    @AppID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT *
    FROM Common.v_Applications
    WHERE ID = @AppID
      AND UTCDeleted IS NULL;
END
GO
