-- The application's managed instances grouped by tag: one row per tag and instance (Tag,
-- InstanceID), sorted by tag so that each group is contiguous. The tags are those in @TagXML
-- (<Tags><Tag>name</Tag>...</Tags>, empty names ignored) when given, else the @Top tags
-- carrying most of these instances when @Top > 0, else all of their tags. @IncludeUntagged
-- adds the instances without any tag, with Tag NULL (sorted first).
IF OBJECT_ID(N'Common.p_GetApplicationInstancesByTag', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationInstancesByTag;
GO
CREATE PROCEDURE Common.p_GetApplicationInstancesByTag
    @AppID           int,
    @TagXML          nvarchar(max),
    @Top             int,
    @IncludeUntagged bit
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @TagXML;
    DECLARE @tags TABLE (ID int NOT NULL PRIMARY KEY);

    IF @xml IS NOT NULL
        INSERT INTO @tags (ID)
        SELECT t.ID
        FROM Common.Tags t
        WHERE t.Name IN (SELECT n.value('.', 'nvarchar(128)')
                         FROM @xml.nodes('/Tags/Tag') AS x(n)
                         WHERE LEN(n.value('.', 'nvarchar(128)')) > 0);
    ELSE IF @Top > 0
        INSERT INTO @tags (ID)
        SELECT TOP (@Top) t.ID
        FROM Common.ApplicationInstances a
        JOIN Common.InstanceTags it ON it.InstanceID = a.InstanceID
        JOIN Common.Tags t ON t.ID = it.TagID
        WHERE a.AppID = @AppID
          AND a.IsManaged = 1
        GROUP BY t.ID, t.Name
        ORDER BY COUNT(*) DESC, t.Name;
    ELSE
        INSERT INTO @tags (ID)
        SELECT DISTINCT it.TagID
        FROM Common.ApplicationInstances a
        JOIN Common.InstanceTags it ON it.InstanceID = a.InstanceID
        WHERE a.AppID = @AppID
          AND a.IsManaged = 1;

    SELECT t.Name AS Tag, a.InstanceID
    FROM Common.ApplicationInstances a
    JOIN Common.InstanceTags it ON it.InstanceID = a.InstanceID
    JOIN Common.Tags t ON t.ID = it.TagID
    WHERE a.AppID = @AppID
      AND a.IsManaged = 1
      AND t.ID IN (SELECT ID FROM @tags)
    UNION ALL
    SELECT NULL, a.InstanceID
    FROM Common.ApplicationInstances a
    WHERE @IncludeUntagged = 1
      AND a.AppID = @AppID
      AND a.IsManaged = 1
      AND NOT EXISTS (SELECT 1 FROM Common.InstanceTags it WHERE it.InstanceID = a.InstanceID)
    ORDER BY Tag, InstanceID;
END
GO
