-- Purges what was deleted logically at least @RetentionDays ago (applications, users, and
-- everything tied to them) and the instances no application knows that have not been seen for
-- as long, with their tags.
IF OBJECT_ID(N'Common.p_GroomRepository', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GroomRepository;
GO
CREATE PROCEDURE Common.p_GroomRepository
    @RetentionDays int = 30
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @Cutoff datetime = DATEADD(day, -@RetentionDays, GETUTCDATE());
    DECLARE @apps TABLE (ID int NOT NULL PRIMARY KEY);
    DECLARE @users TABLE (ID int NOT NULL PRIMARY KEY);
    DECLARE @instances TABLE (ID int NOT NULL PRIMARY KEY);

    BEGIN TRANSACTION;

    INSERT INTO @apps (ID)
    SELECT ID FROM Common.Applications WHERE UTCDeleted < @Cutoff;

    INSERT INTO @users (ID)
    SELECT ID FROM Common.Users WHERE UTCDeleted < @Cutoff;

    DELETE FROM Common.ApplicationUserRoles
    WHERE AppID IN (SELECT ID FROM @apps) OR UserID IN (SELECT ID FROM @users);

    DELETE FROM Common.ApplicationUsers
    WHERE AppID IN (SELECT ID FROM @apps) OR UserID IN (SELECT ID FROM @users);

    DELETE FROM Common.ApplicationRoles WHERE AppID IN (SELECT ID FROM @apps);
    DELETE FROM Common.ApplicationInstances WHERE AppID IN (SELECT ID FROM @apps);

    DELETE FROM Common.UserPreferences
    WHERE UserID IN (SELECT ID FROM @users) OR ProductID IN (SELECT ID FROM @apps);

    UPDATE Common.Applications SET UserID = NULL WHERE UserID IN (SELECT ID FROM @users);
    DELETE FROM Common.Applications WHERE ID IN (SELECT ID FROM @apps);
    DELETE FROM Common.Users WHERE ID IN (SELECT ID FROM @users);

    INSERT INTO @instances (ID)
    SELECT i.ID
    FROM Common.Instances i
    WHERE i.UTCLastSeen < @Cutoff
      AND NOT EXISTS (SELECT 1 FROM Common.ApplicationInstances a WHERE a.InstanceID = i.ID);

    DELETE FROM Common.InstanceTags WHERE InstanceID IN (SELECT ID FROM @instances);
    DELETE FROM Common.Instances WHERE ID IN (SELECT ID FROM @instances);

    COMMIT TRANSACTION;
END
GO
