-- The volumes, not removed, on the server @server_id: those its instances' hosts report with
-- the server's name (@server_name, or the stored one), each once.
IF OBJECT_ID(N'dbo.p_GetVolumesByServerID', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetVolumesByServerID;
GO
CREATE PROCEDURE dbo.p_GetVolumesByServerID
    @server_id   int,
    @server_name nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    SELECT v.*
    FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY name ORDER BY last_update DESC, volume_id) AS n
          FROM dbo.volumes
          WHERE removed IS NULL
            AND (system_name = @server_name OR system_name IN (SELECT name FROM dbo.servers WHERE server_id = @server_id))) v
    WHERE v.n = 1
    ORDER BY v.name;
END
GO
