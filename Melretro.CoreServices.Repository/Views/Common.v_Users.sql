-- User columns under the names RepositoryHelper.CreateUserObject reads.
IF OBJECT_ID(N'Common.v_Users', N'V') IS NOT NULL
    DROP VIEW Common.v_Users;
GO
CREATE VIEW Common.v_Users
AS
SELECT u.ID            AS UserID,
       u.[Type]        AS UserType,
       u.Name          AS UserName,
       u.Active        AS UserActive,
       u.UTCRegistered AS UserRegistered,
       u.UTCDeleted    AS UserDeleted,
       u.[Password],
       u.EmailAddress
FROM Common.Users u;
GO
