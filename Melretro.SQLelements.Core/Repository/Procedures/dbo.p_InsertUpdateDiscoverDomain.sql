-- Stores a domain: the one @id, or without an id the one named @name, or a new one; returns its
-- id.
IF OBJECT_ID(N'dbo.p_InsertUpdateDiscoverDomain', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_InsertUpdateDiscoverDomain;
GO
CREATE PROCEDURE dbo.p_InsertUpdateDiscoverDomain
    @id              int,
    @name            nvarchar(256),
    @dns             nvarchar(256),
    @parent          nvarchar(256),
    @forest          nvarchar(256),
    @user            nvarchar(256),
    @password        nvarchar(max),
    @authtype        int,
    @enabled         bit,
    @last_discovered datetime,
    @last_exception  nvarchar(max),
    @return_id       int OUTPUT
AS
BEGIN
    SET NOCOUNT ON;

    SET @return_id = NULL;
    SELECT @return_id = domain_id FROM dbo.discover_domains WHERE domain_id = @id OR (@id IS NULL AND name = @name);

    IF @return_id IS NULL
    BEGIN
        INSERT INTO dbo.discover_domains (name, dns_name, parent, forest, user_name, password, authtype, enabled,
            last_discovered, last_exception)
        VALUES (@name, @dns, @parent, @forest, @user, @password, @authtype, @enabled, @last_discovered, @last_exception);
        SET @return_id = SCOPE_IDENTITY();
    END
    ELSE
        UPDATE dbo.discover_domains
        SET name = @name, dns_name = @dns, parent = @parent, forest = @forest, user_name = @user, password = @password,
            authtype = @authtype, enabled = @enabled, last_discovered = @last_discovered, last_exception = @last_exception
        WHERE domain_id = @return_id;
END
GO
