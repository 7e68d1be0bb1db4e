-- ProductID is the application the preference belongs to, as the client sends it.
IF OBJECT_ID(N'Common.UserPreferences', N'U') IS NULL
    CREATE TABLE Common.UserPreferences
    (
        UserID          int           NOT NULL,
        ProductID       int           NOT NULL,
        PreferenceKey   nvarchar(256) NOT NULL,
        PreferenceValue nvarchar(max) NOT NULL,
        CONSTRAINT PK_UserPreferences PRIMARY KEY (UserID, ProductID, PreferenceKey)
    );
GO
