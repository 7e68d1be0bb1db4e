-- Stores a licence key entered now; returns its id.
IF OBJECT_ID(N'dbo.p_InsertLicenseKey', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertLicenseKey;
GO
CREATE PROCEDURE dbo.p_InsertLicenseKey
    @license_key nvarchar(50),
    @license_id  int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    INSERT INTO dbo.license_keys (license_key) VALUES (@license_key);
    SET @license_id = SCOPE_IDENTITY();
END
GO
