-- Runs last: the repository only reports the new version once every other script succeeded,
-- so a failed upgrade is retried on the next start.
IF OBJECT_ID(N'dbo.f_GetRepositoryVersion', N'FN') IS NOT NULL
    DROP FUNCTION dbo.f_GetRepositoryVersion;
GO
CREATE FUNCTION dbo.f_GetRepositoryVersion()
RETURNS nvarchar(32)
AS
BEGIN
    RETURN N'{repository.version}';
END
GO
