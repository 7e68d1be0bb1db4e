-- Whether a user wants alert notifications: instance_id 0 holds the user's own choice, other
-- rows the choice for one instance. A user with settings and no row here is opted in.
IF OBJECT_ID(N'dbo.alert_subscriptions', N'U') IS NULL
    CREATE TABLE dbo.alert_subscriptions
    (
        user_id     int NOT NULL,
        instance_id int NOT NULL,
        opt_in      bit NOT NULL,
        CONSTRAINT PK_alert_subscriptions PRIMARY KEY (user_id, instance_id)
    );
GO
