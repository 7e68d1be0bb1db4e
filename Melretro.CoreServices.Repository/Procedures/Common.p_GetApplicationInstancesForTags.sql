-- The application's instances (any state) carrying any tag in @TagXML
-- (<Tags><Tag>name</Tag>...</Tags>), with that application's link (v_Instances columns), by ID.
IF OBJECT_ID(N'Common.p_GetApplicationInstancesForTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationInstancesForTags;
GO
CREATE PROCEDURE Common.p_GetApplicationInstancesForTags
    @AppID  int,
    @TagXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @TagXML;

    SELECT v.*
    FROM Common.v_Instances v
    WHERE v.AppID = @AppID
      AND v.ID IN (SELECT it.InstanceID
                   FROM Common.InstanceTags it
                   JOIN Common.Tags t ON t.ID = it.TagID
                   WHERE t.Name IN (SELECT n.value('.', 'nvarchar(128)') FROM @xml.nodes('/Tags/Tag') AS x(n)))
    ORDER BY v.ID;
END
GO
