-- Renames a tag. When another tag already has the new name, the old tag is merged into it.
IF OBJECT_ID(N'Common.p_RenameTag', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_RenameTag;
GO
CREATE PROCEDURE Common.p_RenameTag
    @OldTag nvarchar(128),
    @NewTag nvarchar(128)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @OldID int, @NewID int;

    SELECT @OldID = ID FROM Common.Tags WHERE Name = @OldTag;
    IF @OldID IS NULL
    BEGIN
        RAISERROR(N'The tag %s does not exist.', 16, 1, @OldTag);
        RETURN;
    END

    SELECT @NewID = ID FROM Common.Tags WHERE Name = @NewTag;

    BEGIN TRANSACTION;

    IF @NewID IS NULL OR @NewID = @OldID
        UPDATE Common.Tags
        SET Name = @NewTag
        WHERE ID = @OldID;
    ELSE
    BEGIN
        INSERT INTO Common.InstanceTags (InstanceID, TagID)
        SELECT it.InstanceID, @NewID
        FROM Common.InstanceTags it
        WHERE it.TagID = @OldID
          AND NOT EXISTS (SELECT 1 FROM Common.InstanceTags n WHERE n.InstanceID = it.InstanceID AND n.TagID = @NewID);

        DELETE FROM Common.InstanceTags WHERE TagID = @OldID;
        DELETE FROM Common.Tags WHERE ID = @OldID;
    END

    COMMIT TRANSACTION;
END
GO
