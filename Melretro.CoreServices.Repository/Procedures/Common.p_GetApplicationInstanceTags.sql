-- The tags of one instance: Name, Weight. With @AppID, only when the application manages the
-- instance, and a tag's weight counts the application's managed instances carrying it;
-- with @AppID NULL, the weight counts every instance carrying it.
IF OBJECT_ID(N'Common.p_GetApplicationInstanceTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetApplicationInstanceTags;
GO
CREATE PROCEDURE Common.p_GetApplicationInstanceTags
    @AppID      int,
    @InstanceID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT t.Name, COUNT(*) AS [Weight]
    FROM Common.InstanceTags mine
    JOIN Common.Tags t ON t.ID = mine.TagID
    JOIN Common.InstanceTags it ON it.TagID = mine.TagID
    WHERE mine.InstanceID = @InstanceID
      AND (@AppID IS NULL
           OR (EXISTS (SELECT 1 FROM Common.ApplicationInstances a
                       WHERE a.AppID = @AppID AND a.InstanceID = mine.InstanceID AND a.IsManaged = 1)
               AND EXISTS (SELECT 1 FROM Common.ApplicationInstances a
                           WHERE a.AppID = @AppID AND a.InstanceID = it.InstanceID AND a.IsManaged = 1)))
    GROUP BY t.Name
    ORDER BY t.Name;
END
GO
