-- The TCP ports the network and Active Directory discovery probe; 1433, SQL Server's default
-- port, to begin with.
IF OBJECT_ID(N'dbo.discover_ports', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.discover_ports
    (
        port    int NOT NULL CONSTRAINT PK_discover_ports PRIMARY KEY,
        enabled bit NOT NULL
    );

    INSERT INTO dbo.discover_ports (port, enabled) VALUES (1433, 1);
END
GO
