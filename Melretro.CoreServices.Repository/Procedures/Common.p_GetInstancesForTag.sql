-- Instances carrying @tag, or every instance when @includeall is 1, one row per application
-- link (v_Instances columns) plus Selected: 1 when the instance carries the tag, else NULL.
IF OBJECT_ID(N'Common.p_GetInstancesForTag', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetInstancesForTag;
GO
CREATE PROCEDURE Common.p_GetInstancesForTag
    @tag        nvarchar(128),
    @includeall bit
AS
BEGIN
    SET NOCOUNT ON;

    SELECT v.*, s.Selected
    FROM Common.v_Instances v
    LEFT JOIN (SELECT it.InstanceID, CAST(1 AS bit) AS Selected
               FROM Common.InstanceTags it
               JOIN Common.Tags t ON t.ID = it.TagID
               WHERE t.Name = @tag) s ON s.InstanceID = v.ID
    WHERE @includeall = 1
       OR s.Selected IS NOT NULL
    ORDER BY v.ID, v.AppID;
END
GO
