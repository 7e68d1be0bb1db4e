-- Every tag with its weight, the number of instances carrying it: Name, Weight.
IF OBJECT_ID(N'Common.p_GetTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetTags;
GO
CREATE PROCEDURE Common.p_GetTags
AS
BEGIN
    SET NOCOUNT ON;

    SELECT t.Name, COUNT(it.InstanceID) AS [Weight]
    FROM Common.Tags t
    LEFT JOIN Common.InstanceTags it ON it.TagID = t.ID
    GROUP BY t.Name
    ORDER BY t.Name;
END
GO
