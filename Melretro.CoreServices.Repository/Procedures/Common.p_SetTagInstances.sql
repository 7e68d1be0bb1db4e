-- Makes the instances in @IdXML (<IDS><ID>1</ID>...</IDS>) and @NameXML
-- (<Names><Name>name</Name>...</Names>), either may be NULL, the full membership of @Tag,
-- creating the tag when it does not exist. Unknown instances are skipped.
IF OBJECT_ID(N'Common.p_SetTagInstances', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_SetTagInstances;
GO
CREATE PROCEDURE Common.p_SetTagInstances
    @Tag     nvarchar(128),
    @IdXML   nvarchar(max),
    @NameXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    IF LEN(ISNULL(@Tag, N'')) = 0
    BEGIN
        RAISERROR(N'A tag name is required.', 16, 1);
        RETURN;
    END

    DECLARE @ids xml = @IdXML;
    DECLARE @names xml = @NameXML;
    DECLARE @instances TABLE (ID int NOT NULL PRIMARY KEY);
    DECLARE @TagID int;

    INSERT INTO @instances (ID)
    SELECT i.ID
    FROM Common.Instances i
    WHERE i.ID IN (SELECT n.value('.', 'int') FROM @ids.nodes('/IDS/ID') AS x(n))
       OR i.Name IN (SELECT UPPER(n.value('.', 'nvarchar(256)')) FROM @names.nodes('/Names/Name') AS x(n));

    BEGIN TRANSACTION;

    SELECT @TagID = ID FROM Common.Tags WHERE Name = @Tag;
    IF @TagID IS NULL
    BEGIN
        INSERT INTO Common.Tags (Name) VALUES (@Tag);
        SET @TagID = SCOPE_IDENTITY();
    END

    DELETE FROM Common.InstanceTags
    WHERE TagID = @TagID
      AND InstanceID NOT IN (SELECT ID FROM @instances);

    INSERT INTO Common.InstanceTags (InstanceID, TagID)
    SELECT s.ID, @TagID
    FROM @instances s
    WHERE NOT EXISTS (SELECT 1 FROM Common.InstanceTags it WHERE it.InstanceID = s.ID AND it.TagID = @TagID);

    COMMIT TRANSACTION;
END
GO
