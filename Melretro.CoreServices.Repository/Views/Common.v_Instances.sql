-- One row per instance and application link (AppID is NULL for an instance no application
-- knows), in the columns RepositoryHelper.CreateInstance and CreateApplicationInstance read.
IF OBJECT_ID(N'Common.v_Instances', N'V') IS NOT NULL
    DROP VIEW Common.v_Instances;
GO
CREATE VIEW Common.v_Instances
AS
SELECT i.ID, i.Name, i.[Rank], i.UTCFirstSeen, i.UTCLastSeen, i.[Owner], i.Location, i.Comments,
       a.AppID, a.IsManaged, a.IsIgnored, a.UTCRegistered
FROM Common.Instances i
LEFT JOIN Common.ApplicationInstances a ON a.InstanceID = i.ID;
GO
