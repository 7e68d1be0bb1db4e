-- Stores the e-mail address of the user.
IF OBJECT_ID(N'dbo.p_InsertUpdateUserSettings', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateUserSettings;
GO
CREATE PROCEDURE dbo.p_InsertUpdateUserSettings
    @user_id       int,
    @email_address nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dbo.user_settings SET email_address = @email_address WHERE user_id = @user_id;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.user_settings (user_id, email_address) VALUES (@user_id, @email_address);
END
GO
