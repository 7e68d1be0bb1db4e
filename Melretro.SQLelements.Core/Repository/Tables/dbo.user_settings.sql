-- The e-mail address alert notifications go to, per user (the user ids of CoreServices).
IF OBJECT_ID(N'dbo.user_settings', N'U') IS NULL
    CREATE TABLE dbo.user_settings
    (
        user_id       int           NOT NULL CONSTRAINT PK_user_settings PRIMARY KEY,
        email_address nvarchar(256) NULL
    );
GO
