-- The volumes of the instance's host, removed ones included.
IF OBJECT_ID(N'dbo.p_GetVolumes', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_GetVolumes;
GO
CREATE PROCEDURE dbo.p_GetVolumes
    @instance_id int
AS
BEGIN
    SET NOCOUNT ON;

    SELECT * FROM dbo.volumes WHERE instance_id = @instance_id ORDER BY name;
END
GO
