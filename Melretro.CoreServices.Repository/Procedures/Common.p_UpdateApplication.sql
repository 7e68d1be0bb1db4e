-- Rows affected: 1 when the application exists and is not deleted.
IF OBJECT_ID(N'Common.p_UpdateApplication', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_UpdateApplication;
GO
CREATE PROCEDURE Common.p_UpdateApplication
    @AppID      int,
    @ShortName  nvarchar(32),
    @Name       nvarchar(128),
    @Version    nvarchar(64)   = NULL,
    @ServiceUrl nvarchar(1024) = NULL
AS
BEGIN
    UPDATE Common.Applications
    SET Code = @ShortName,
        Name = @Name,
        [Version] = ISNULL(@Version, N''),
        ServiceBaseUrl = ISNULL(@ServiceUrl, N'')
    WHERE ID = @AppID
      AND UTCDeleted IS NULL;
END
GO
