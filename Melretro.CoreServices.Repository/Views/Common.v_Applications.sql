-- Applications with their service user, in the columns RepositoryHelper.CreateApplication reads.
IF OBJECT_ID(N'Common.v_Applications', N'V') IS NOT NULL
    DROP VIEW Common.v_Applications;
GO
CREATE VIEW Common.v_Applications
AS
SELECT a.ID, a.Code, a.Name, a.[Version], a.ServiceBaseUrl, a.Active, a.UTCRegistered, a.UTCDeleted,
       a.UserID,
       u.[Type]        AS UserType,
       u.Name          AS UserName,
       u.Active        AS UserActive,
       u.UTCRegistered AS UserRegistered,
       u.UTCDeleted    AS UserDeleted,
       u.[Password],
       u.EmailAddress
FROM Common.Applications a
LEFT JOIN Common.Users u ON u.ID = a.UserID;
GO
