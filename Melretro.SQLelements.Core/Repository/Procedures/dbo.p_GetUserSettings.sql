-- The settings of the user @user_id, or of every user when it is NULL.
IF OBJECT_ID(N'dbo.p_GetUserSettings', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetUserSettings;
GO
CREATE PROCEDURE dbo.p_GetUserSettings
    @user_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT user_id, email_address FROM dbo.user_settings WHERE @user_id IS NULL OR user_id = @user_id ORDER BY user_id;
END
GO
