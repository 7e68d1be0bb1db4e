-- Registers an application with its service user (type A) and returns both Ids. Runs on every
-- Core Services start, so an application that is already registered under the same code and
-- name is updated instead: its version and URL, and its service user's password (a new service
-- user when it has none). Rows affected: the application and the service user.
IF OBJECT_ID(N'Common.p_CreateApplication', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_CreateApplication;
GO
CREATE PROCEDURE Common.p_CreateApplication
    @ShortName     nvarchar(32),
    @Name          nvarchar(128),
    @Version       nvarchar(64)   = NULL,
    @ServiceUrl    nvarchar(1024) = NULL,
    @UserName      nvarchar(256),
    @Password      nvarchar(512)  = NULL,
    @AppID         int OUTPUT,
    @ServiceUserID int OUTPUT
AS
BEGIN
    SET XACT_ABORT ON;

    SET @AppID = NULL;
    SET @ServiceUserID = NULL;

    BEGIN TRANSACTION;

    SELECT TOP (1) @AppID = a.ID, @ServiceUserID = u.ID
    FROM Common.Applications a WITH (UPDLOCK, HOLDLOCK)
    LEFT JOIN Common.Users u ON u.ID = a.UserID AND u.UTCDeleted IS NULL
    WHERE a.Code = @ShortName
      AND a.Name = @Name
      AND a.UTCDeleted IS NULL
    ORDER BY a.ID;

    IF @ServiceUserID IS NULL
    BEGIN
        INSERT INTO Common.Users ([Type], Name, [Password])
        VALUES (N'A', @UserName, @Password);
        SET @ServiceUserID = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE Common.Users
        SET [Password] = @Password
        WHERE ID = @ServiceUserID;

    IF @AppID IS NULL
    BEGIN
        INSERT INTO Common.Applications (Code, Name, [Version], ServiceBaseUrl, UserID)
        VALUES (@ShortName, @Name, ISNULL(@Version, N''), ISNULL(@ServiceUrl, N''), @ServiceUserID);
        SET @AppID = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE Common.Applications
        SET [Version] = ISNULL(@Version, N''),
            ServiceBaseUrl = ISNULL(@ServiceUrl, N''),
            UserID = @ServiceUserID
        WHERE ID = @AppID;

    COMMIT TRANSACTION;
END
GO
