-- Creates a user and returns it. A user of type S is a SQL Server login whose name is the login
-- name: the login must exist, and it is given a user in the repository database (when it has
-- none) so that it can connect and run p_GetUserIdentifiers when it authenticates.
IF OBJECT_ID(N'Common.p_CreateUser', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_CreateUser;
GO
CREATE PROCEDURE Common.p_CreateUser
    @Name         nvarchar(256),
    @UserType     nvarchar(1),
    @EmailAddress nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    IF EXISTS (SELECT 1 FROM Common.Users WITH (UPDLOCK, HOLDLOCK) WHERE Name = @Name AND UTCDeleted IS NULL)
    BEGIN
        ROLLBACK TRANSACTION;
        RAISERROR(N'A user named %s already exists.', 16, 1, @Name);
        RETURN;
    END

    IF @UserType = N'S'
    BEGIN
        DECLARE @sid varbinary(85) = SUSER_SID(@Name);
        IF @sid IS NULL
        BEGIN
            ROLLBACK TRANSACTION;
            RAISERROR(N'The SQL Server login %s does not exist.', 16, 1, @Name);
            RETURN;
        END

        -- CREATE USER takes no parameters: the name goes in as a quoted identifier.
        IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = @sid)
        BEGIN
            DECLARE @sql nvarchar(max) = N'CREATE USER ' + QUOTENAME(@Name) + N' FOR LOGIN ' + QUOTENAME(@Name);
            EXEC (@sql);
        END
    END

    INSERT INTO Common.Users ([Type], Name, EmailAddress)
    VALUES (@UserType, @Name, @EmailAddress);

    COMMIT TRANSACTION;

    SELECT *
    FROM Common.v_Users
    WHERE UserID = SCOPE_IDENTITY();
END
GO
