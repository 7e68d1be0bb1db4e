-- The tags of the instances the application manages, each weighted by how many of those
-- instances carry it: Name, Weight.
IF OBJECT_ID(N'Common.p_GetApplicationTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationTags;
GO
CREATE PROCEDURE Common.p_GetApplicationTags
    @AppID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT t.Name, COUNT(*) AS [Weight]
    FROM Common.ApplicationInstances a
    JOIN Common.InstanceTags it ON it.InstanceID = a.InstanceID
    JOIN Common.Tags t ON t.ID = it.TagID
    WHERE a.AppID = @AppID
      AND a.IsManaged = 1
    GROUP BY t.Name
    ORDER BY t.Name;
END
GO
