-- The number of instances without any tag; with @AppID, among the instances the application
-- manages. One int.
IF OBJECT_ID(N'Common.p_GetInstanceCountWithNoTags', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_GetInstanceCountWithNoTags;
GO
CREATE PROCEDURE Common.p_GetInstanceCountWithNoTags
    @AppID int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT COUNT(*) AS InstanceCount
    FROM Common.Instances i
    WHERE NOT EXISTS (SELECT 1 FROM Common.InstanceTags it WHERE it.InstanceID = i.ID)
      AND (@AppID IS NULL
           OR EXISTS (SELECT 1 FROM Common.ApplicationInstances a
                      WHERE a.AppID = @AppID AND a.InstanceID = i.ID AND a.IsManaged = 1));
END
GO
