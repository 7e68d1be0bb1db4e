-- Forgets a user that was deleted: their settings and alert subscriptions.
IF OBJECT_ID(N'dbo.p_DeleteUserSettings', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteUserSettings;
GO
CREATE PROCEDURE dbo.p_DeleteUserSettings
    @user_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.alert_subscriptions WHERE user_id = @user_id;
    DELETE FROM dbo.user_settings WHERE user_id = @user_id;
END
GO
