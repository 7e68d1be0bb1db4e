-- Every database in the columns Database reads, with its instance's name.
IF OBJECT_ID(N'dbo.v_Databases', N'V') IS NOT NULL
    DROP VIEW dbo.v_Databases;
GO
CREATE VIEW dbo.v_Databases
AS
SELECT d.*, i.name AS instance_name
FROM dbo.databases d
JOIN dbo.instances i ON i.instance_id = d.instance_id;
GO
