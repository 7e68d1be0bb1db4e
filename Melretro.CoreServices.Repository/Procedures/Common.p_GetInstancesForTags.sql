-- Instances carrying any tag in @TagXML (<Tags><Tag>name</Tag>...</Tags>), one row per
-- application link (v_Instances columns), by ID.
IF OBJECT_ID(N'Common.p_GetInstancesForTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetInstancesForTags;
GO
CREATE PROCEDURE Common.p_GetInstancesForTags
    @TagXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @TagXML;

    SELECT v.*
    FROM Common.v_Instances v
    WHERE v.ID IN (SELECT it.InstanceID
                   FROM Common.InstanceTags it
                   JOIN Common.Tags t ON t.ID = it.TagID
                   WHERE t.Name IN (SELECT n.value('.', 'nvarchar(128)') FROM @xml.nodes('/Tags/Tag') AS x(n)))
    ORDER BY v.ID, v.AppID;
END
GO
