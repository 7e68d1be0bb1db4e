-- Stores the user's alert subscription: @opt_in the user's own choice, @instance_xml
-- <instances><instance instance_id="5" opt_in="true" />...</instances> the choices per instance
-- (NULL: none), which replace the stored ones.
IF OBJECT_ID(N'dbo.p_InsertUpdateAlertSubscription', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateAlertSubscription;
GO
CREATE PROCEDURE dbo.p_InsertUpdateAlertSubscription
    @user_id      int,
    @opt_in       bit,
    @instance_xml nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @xml xml = @instance_xml;

    BEGIN TRANSACTION;

    DELETE FROM dbo.alert_subscriptions WHERE user_id = @user_id;

    INSERT INTO dbo.alert_subscriptions (user_id, instance_id, opt_in) VALUES (@user_id, 0, @opt_in);

    INSERT INTO dbo.alert_subscriptions (user_id, instance_id, opt_in)
    SELECT DISTINCT @user_id, n.value('@instance_id', 'int'), n.value('@opt_in', 'bit')
    FROM @xml.nodes('/instances/instance') AS x(n)
    WHERE n.value('@instance_id', 'int') <> 0;

    COMMIT TRANSACTION;
END
GO
