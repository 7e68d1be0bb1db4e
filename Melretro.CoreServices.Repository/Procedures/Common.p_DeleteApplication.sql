-- Logical delete of the application and its service user; p_GroomRepository purges them later.
-- Rows affected: 0 when the application is unknown or already deleted (the caller answers 404).
IF OBJECT_ID(N'Common.p_DeleteApplication', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_DeleteApplication;
GO
CREATE PROCEDURE Common.p_DeleteApplication
    @AppID int
AS
BEGIN
    SET XACT_ABORT ON;

    BEGIN TRANSACTION;

    UPDATE Common.Users
    SET Active = 0,
        UTCDeleted = GETUTCDATE()
    WHERE UTCDeleted IS NULL
      AND ID IN (SELECT UserID FROM Common.Applications WHERE ID = @AppID AND UTCDeleted IS NULL);

    UPDATE Common.Applications
    SET Active = 0,
        UTCDeleted = GETUTCDATE()
    WHERE ID = @AppID
      AND UTCDeleted IS NULL;

    COMMIT TRANSACTION;
END
GO
