-- The application registered with this service base URL (no row when none).
IF OBJECT_ID(N'Common.p_GetApplicationForUrl', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationForUrl;
GO
CREATE PROCEDURE Common.p_GetApplicationForUrl
    @Url nvarchar(1024)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP (1) *
    FROM Common.v_Applications
    WHERE ServiceBaseUrl = @Url
      AND UTCDeleted IS NULL
    ORDER BY ID;
END
GO
