-- The stored preferences of one user and product among the keys in @KeysXML
-- (<Keys><Key>name</Key>...</Keys>): PreferenceKey, PreferenceValue.
IF OBJECT_ID(N'Common.p_GetUserPreferences', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetUserPreferences;
GO
CREATE PROCEDURE Common.p_GetUserPreferences
    @UserID    int,
    @ProductID int,
    @KeysXML   nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @KeysXML;

    SELECT p.PreferenceKey, p.PreferenceValue
    FROM Common.UserPreferences p
    WHERE p.UserID = @UserID
      AND p.ProductID = @ProductID
      AND p.PreferenceKey IN (SELECT n.value('.', 'nvarchar(256)') FROM @xml.nodes('/Keys/Key') AS x(n))
    ORDER BY p.PreferenceKey;
END
GO
