-- Deletes a licence key.
IF OBJECT_ID(N'dbo.p_DeleteLicenseKey', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteLicenseKey;
GO
CREATE PROCEDURE dbo.p_DeleteLicenseKey
    @license_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.license_keys WHERE license_id = @license_id;
END
GO
