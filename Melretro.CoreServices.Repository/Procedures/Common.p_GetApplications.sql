-- Every application that is not deleted, with its service user.
IF OBJECT_ID(N'Common.p_GetApplications', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplications;
GO
CREATE PROCEDURE Common.p_GetApplications
AS
BEGIN
    SET NOCOUNT ON;

    SELECT *
    FROM Common.v_Applications
    WHERE UTCDeleted IS NULL
    ORDER BY ID;
END
GO
