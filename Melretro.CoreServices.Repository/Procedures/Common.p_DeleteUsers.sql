-- p_DeleteUser for every Id in @UsersXML (<Users><ID>1</ID>...</Users>).
IF OBJECT_ID(N'Common.p_DeleteUsers', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_DeleteUsers;
GO
CREATE PROCEDURE Common.p_DeleteUsers
    @UsersXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @xml xml = @UsersXML;
    DECLARE @ids TABLE (ID int NOT NULL PRIMARY KEY);

    INSERT INTO @ids (ID)
    SELECT DISTINCT n.value('.', 'int')
    FROM @xml.nodes('/Users/ID') AS x(n);

    BEGIN TRANSACTION;

    DELETE FROM Common.ApplicationUserRoles WHERE UserID IN (SELECT ID FROM @ids);
    DELETE FROM Common.ApplicationUsers WHERE UserID IN (SELECT ID FROM @ids);

    UPDATE Common.Users
    SET Active = 0,
        UTCDeleted = GETUTCDATE()
    WHERE ID IN (SELECT ID FROM @ids)
      AND UTCDeleted IS NULL;

    COMMIT TRANSACTION;
END
GO
