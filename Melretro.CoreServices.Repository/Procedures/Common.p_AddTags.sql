-- Adds the tags in @TagsXML (<Tags><Tag>name</Tag>...</Tags>) that do not exist yet.
IF OBJECT_ID(N'Common.p_AddTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_AddTags;
GO
CREATE PROCEDURE Common.p_AddTags
    @TagsXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @TagsXML;
    DECLARE @names TABLE (Name nvarchar(128) NOT NULL);

    INSERT INTO @names (Name)
    SELECT DISTINCT n.value('.', 'nvarchar(128)')
    FROM @xml.nodes('/Tags/Tag') AS x(n);

    INSERT INTO Common.Tags (Name)
    SELECT s.Name
    FROM @names s
    WHERE LEN(s.Name) > 0
      AND NOT EXISTS (SELECT 1 FROM Common.Tags t WHERE t.Name = s.Name);
END
GO
