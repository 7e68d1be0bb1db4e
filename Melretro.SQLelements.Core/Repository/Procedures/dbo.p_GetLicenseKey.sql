-- The licence key in force: the latest one entered, or no row.
IF OBJECT_ID(N'dbo.p_GetLicenseKey', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetLicenseKey;
GO
CREATE PROCEDURE dbo.p_GetLicenseKey
AS
BEGIN
    SET NOCOUNT ON;

    SELECT TOP 1 license_id, license_key, date_added_utc FROM dbo.license_keys ORDER BY license_id DESC;
END
GO
