-- Stores one preference; a NULL value removes it.
IF OBJECT_ID(N'Common.p_UserPreferenceAddUpdate', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_UserPreferenceAddUpdate;
GO
CREATE PROCEDURE Common.p_UserPreferenceAddUpdate
    @UserID          int,
    @ProductID       int,
    @PreferenceKey   nvarchar(256),
    @PreferenceValue nvarchar(max) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    IF @PreferenceValue IS NULL
        DELETE FROM Common.UserPreferences
        WHERE UserID = @UserID AND ProductID = @ProductID AND PreferenceKey = @PreferenceKey;
    ELSE IF EXISTS (SELECT 1 FROM Common.UserPreferences
                    WHERE UserID = @UserID AND ProductID = @ProductID AND PreferenceKey = @PreferenceKey)
        UPDATE Common.UserPreferences
        SET PreferenceValue = @PreferenceValue
        WHERE UserID = @UserID AND ProductID = @ProductID AND PreferenceKey = @PreferenceKey;
    ELSE
        INSERT INTO Common.UserPreferences (UserID, ProductID, PreferenceKey, PreferenceValue)
        VALUES (@UserID, @ProductID, @PreferenceKey, @PreferenceValue);
END
GO
