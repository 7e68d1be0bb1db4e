-- Deletes the ports in @portxml, <Ports><Port>1433</Port>...</Ports>.
IF OBJECT_ID(N'dbo.p_DeleteDiscoverPorts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteDiscoverPorts;
GO
CREATE PROCEDURE dbo.p_DeleteDiscoverPorts
    @portxml nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @xml xml = @portxml;

    DELETE FROM dbo.discover_ports
    WHERE port IN (SELECT n.value('.', 'int') FROM @xml.nodes('/Ports/Port') AS x(n));
END
GO
