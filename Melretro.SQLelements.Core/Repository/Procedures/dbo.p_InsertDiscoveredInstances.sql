-- Records the instance names in @instances, <Instances><Instance>name</Instance>...</Instances>,
-- as discovered now: known ones are marked seen, new ones are added unregistered. Returns how
-- many were new.
IF OBJECT_ID(N'dbo.p_InsertDiscoveredInstances', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertDiscoveredInstances;
GO
CREATE PROCEDURE dbo.p_InsertDiscoveredInstances
    @instances nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @xml xml = @instances;
    DECLARE @names TABLE (name nvarchar(256) NOT NULL);

    INSERT INTO @names (name)
    SELECT DISTINCT LTRIM(RTRIM(n.value('.', 'nvarchar(256)')))
    FROM @xml.nodes('/Instances/Instance') AS x(n);

    DELETE FROM @names WHERE LEN(name) = 0;

    BEGIN TRANSACTION;

    UPDATE dbo.instances
    SET last_discovered = GETUTCDATE(), first_discovered = ISNULL(first_discovered, GETUTCDATE())
    WHERE name IN (SELECT name FROM @names);

    INSERT INTO dbo.instances (name, first_discovered, last_discovered)
    SELECT n.name, GETUTCDATE(), GETUTCDATE()
    FROM @names n
    WHERE NOT EXISTS (SELECT 1 FROM dbo.instances i WHERE i.name = n.name);

    DECLARE @added int = @@ROWCOUNT;

    COMMIT TRANSACTION;

    SELECT @added;
END
GO
