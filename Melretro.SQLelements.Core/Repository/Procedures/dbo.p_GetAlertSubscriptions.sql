-- The alert subscriptions of the user @user_id, or of every user when it is NULL: per user
-- first a row with a NULL instance_id and the user's own choice (opted in when the user has
-- settings and never chose), then a row per instance chosen for.
IF OBJECT_ID(N'dbo.p_GetAlertSubscriptions', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetAlertSubscriptions;
GO
CREATE PROCEDURE dbo.p_GetAlertSubscriptions
    @user_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT u.user_id, CAST(NULL AS int) AS instance_id, ISNULL(s.opt_in, CAST(1 AS bit)) AS opt_in
    FROM (SELECT user_id FROM dbo.user_settings UNION SELECT user_id FROM dbo.alert_subscriptions) u
    LEFT JOIN dbo.alert_subscriptions s ON s.user_id = u.user_id AND s.instance_id = 0
    WHERE @user_id IS NULL OR u.user_id = @user_id
    UNION ALL
    SELECT user_id, instance_id, opt_in
    FROM dbo.alert_subscriptions
    WHERE instance_id <> 0 AND (@user_id IS NULL OR user_id = @user_id)
    ORDER BY user_id, instance_id;
END
GO
