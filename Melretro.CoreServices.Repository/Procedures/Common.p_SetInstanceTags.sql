-- Changes the tags of one instance. @TagsXML is a DataContractSerializer document
--   <Tags ...><Tag><Name>name</Name></Tag>...</Tags>
-- (namespaces matched with *:), or NULL for no tags. @Action 'update' makes these the
-- instance's tags, 'add' adds them, 'delete' removes them; 'update' and 'add' create tags that
-- do not exist yet.
IF OBJECT_ID(N'Common.p_SetInstanceTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_SetInstanceTags;
GO
CREATE PROCEDURE Common.p_SetInstanceTags
    @InstanceID int,
    @Action     nvarchar(16),
    @TagsXML    nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    IF @Action IS NULL OR @Action NOT IN (N'update', N'add', N'delete')
    BEGIN
        RAISERROR(N'Unknown tag action %s.', 16, 1, @Action);
        RETURN;
    END

    IF NOT EXISTS (SELECT 1 FROM Common.Instances WHERE ID = @InstanceID)
    BEGIN
        RAISERROR(N'The instance %d does not exist.', 16, 1, @InstanceID);
        RETURN;
    END

    DECLARE @xml xml = @TagsXML;
    DECLARE @names TABLE (Name nvarchar(128) NOT NULL);

    INSERT INTO @names (Name)
    SELECT DISTINCT n.value('.', 'nvarchar(128)')
    FROM @xml.nodes('/*:Tags/*:Tag/*:Name') AS x(n);

    DELETE FROM @names WHERE LEN(Name) = 0;

    BEGIN TRANSACTION;

    IF @Action IN (N'update', N'add')
        INSERT INTO Common.Tags (Name)
        SELECT s.Name
        FROM @names s
        WHERE NOT EXISTS (SELECT 1 FROM Common.Tags t WHERE t.Name = s.Name);

    IF @Action = N'update'
        DELETE FROM Common.InstanceTags
        WHERE InstanceID = @InstanceID
          AND TagID NOT IN (SELECT t.ID FROM Common.Tags t JOIN @names s ON s.Name = t.Name);

    IF @Action = N'delete'
        DELETE FROM Common.InstanceTags
        WHERE InstanceID = @InstanceID
          AND TagID IN (SELECT t.ID FROM Common.Tags t JOIN @names s ON s.Name = t.Name);

    IF @Action IN (N'update', N'add')
        INSERT INTO Common.InstanceTags (InstanceID, TagID)
        SELECT @InstanceID, t.ID
        FROM Common.Tags t
        JOIN @names s ON s.Name = t.Name
        WHERE NOT EXISTS (SELECT 1 FROM Common.InstanceTags it WHERE it.InstanceID = @InstanceID AND it.TagID = t.ID);

    COMMIT TRANSACTION;
END
GO
