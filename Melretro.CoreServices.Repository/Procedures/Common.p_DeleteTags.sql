-- Deletes the tags in @TagsXML (<Tags><Tag>name</Tag>...</Tags>) from every instance and from
-- the repository. Rows affected: the tags deleted.
IF OBJECT_ID(N'Common.p_DeleteTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_DeleteTags;
GO
CREATE PROCEDURE Common.p_DeleteTags
    @TagsXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @xml xml = @TagsXML;
    DECLARE @ids TABLE (ID int NOT NULL PRIMARY KEY);

    INSERT INTO @ids (ID)
    SELECT t.ID
    FROM Common.Tags t
    WHERE t.Name IN (SELECT n.value('.', 'nvarchar(128)') FROM @xml.nodes('/Tags/Tag') AS x(n));

    BEGIN TRANSACTION;

    DELETE FROM Common.InstanceTags WHERE TagID IN (SELECT ID FROM @ids);

    SET NOCOUNT OFF;
    DELETE FROM Common.Tags WHERE ID IN (SELECT ID FROM @ids);

    COMMIT TRANSACTION;
END
GO
