-- Reads the objects of a WMI class on this instance's host through the OLE Automation
-- procedures (WbemScripting.SWbemLocator), walking each object's requested properties. The
-- rows are either one line per property,
--     [CounterType:<counter type>:]<property>:<CIM type>: <value>
-- each object starting with an ObjectInfoAsOf line, or Name/Value pairs. Arrays are joined
-- with commas, booleans read True or False. Needs 'Ole Automation Procedures' and sysadmin.
SET NOCOUNT ON;

DECLARE @context int = OLE_CONTEXT,
        @namespace nvarchar(256) = N'WMI_NAMESPACE',
        @class nvarchar(256) = N'WMI_CLASS_NAME',
        @names nvarchar(4000) = N'WMI_PROPERTY_NAMES',
        @thisComputerOnly bit = WMI_APPEND_MACHINE_NAME,
        @asNamedValues bit = WMI_NAMED_VALUES;

DECLARE @hr int, @source nvarchar(255), @description nvarchar(255), @wql nvarchar(4000),
        @locator int, @services int, @objects int, @object int, @properties int, @property int, @qualifiers int, @qualifier int,
        @count int, @index int = 0, @position int, @next int, @qualifierFound int,
        @name nvarchar(128), @cimType int, @isArray bit, @boolean bit, @value nvarchar(4000), @counterType nvarchar(20),
        @text nvarchar(4000), @xml xml;

DECLARE @rows TABLE (id int IDENTITY(1, 1) PRIMARY KEY, name nvarchar(128) NOT NULL, value nvarchar(4000) NULL, line nvarchar(4000) NOT NULL);

IF @class LIKE N'%=@' SET @class = LEFT(@class, LEN(@class) - 2);
SET @wql = N'SELECT ' + @names + N' FROM ' + @class;
IF @thisComputerOnly = 1
    SET @wql = @wql + N' WHERE Name = ''' + REPLACE(REPLACE(CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(128)), N'\', N'\\'), N'''', N'\''') + N'''';

EXEC @hr = sp_OACreate N'WbemScripting.SWbemLocator', @locator OUTPUT, @context;
IF @hr = 0 EXEC @hr = sp_OAMethod @locator, N'ConnectServer', @services OUTPUT, N'.', @namespace;
IF @hr = 0 EXEC @hr = sp_OAMethod @services, N'ExecQuery', @objects OUTPUT, @wql;
IF @hr = 0 EXEC @hr = sp_OAGetProperty @objects, N'Count', @count OUTPUT;

WHILE @hr = 0 AND @index < @count
BEGIN
    EXEC @hr = sp_OAMethod @objects, N'ItemIndex', @object OUTPUT, @index;
    IF @hr = 0 EXEC @hr = sp_OAGetProperty @object, N'Properties_', @properties OUTPUT;
    IF @hr <> 0 BREAK;
    INSERT INTO @rows (name, line) VALUES (N'ObjectInfoAsOf', N'ObjectInfoAsOf:8: ' + CONVERT(nvarchar(30), GETDATE(), 126));

    SET @position = 1;
    WHILE @hr = 0 AND @position <= LEN(@names)
    BEGIN
        SET @next = CHARINDEX(N',', @names + N',', @position);
        SET @name = LTRIM(RTRIM(SUBSTRING(@names, @position, @next - @position)));
        SET @position = @next + 1;

        EXEC @hr = sp_OAMethod @properties, N'Item', @property OUTPUT, @name;
        IF @hr = 0 EXEC @hr = sp_OAGetProperty @property, N'CIMType', @cimType OUTPUT;
        IF @hr = 0 EXEC @hr = sp_OAGetProperty @property, N'IsArray', @isArray OUTPUT;
        IF @hr <> 0 BREAK;

        SET @value = NULL;
        IF @isArray = 1
        BEGIN
            -- sp_OAGetProperty gives no arrays, so they are read from the object's XML text
            EXEC @hr = sp_OAMethod @object, N'GetText_', @text OUTPUT, 1;
            SET @xml = @text;
            SET @value = STUFF((SELECT N',' + v.value(N'.', N'nvarchar(256)')
                                FROM @xml.nodes(N'/INSTANCE/PROPERTY.ARRAY[@NAME=sql:variable("@name")]/VALUE.ARRAY/VALUE') AS a(v)
                                FOR XML PATH(N'')), 1, 1, N'');
        END
        ELSE IF @cimType = 11
        BEGIN
            EXEC @hr = sp_OAGetProperty @property, N'Value', @boolean OUTPUT;
            SET @value = CASE @boolean WHEN 1 THEN N'True' WHEN 0 THEN N'False' END;
        END
        ELSE
            EXEC @hr = sp_OAGetProperty @property, N'Value', @value OUTPUT;

        -- raw performance counters carry a CounterType qualifier, their clocks do not
        SET @counterType = NULL;
        IF @hr = 0 AND @class LIKE N'Win32[_]PerfRawData[_]%'
        BEGIN
            EXEC @hr = sp_OAGetProperty @property, N'Qualifiers_', @qualifiers OUTPUT;
            IF @hr = 0 EXEC @qualifierFound = sp_OAMethod @qualifiers, N'Item', @qualifier OUTPUT, N'CounterType';
            IF @hr = 0 AND @qualifierFound = 0
            BEGIN
                EXEC @hr = sp_OAGetProperty @qualifier, N'Value', @counterType OUTPUT;
                EXEC sp_OADestroy @qualifier;
            END
            EXEC sp_OADestroy @qualifiers;
        END

        IF @hr = 0
            INSERT INTO @rows (name, value, line)
            VALUES (@name, @value, ISNULL(N'CounterType:' + @counterType + N':', N'') + @name + N':' + CAST(@cimType AS nvarchar(10)) + N': ' + ISNULL(@value, N''));
        EXEC sp_OADestroy @property;
    END

    EXEC sp_OADestroy @properties;
    EXEC sp_OADestroy @object;
    SET @index = @index + 1;
END

IF @hr <> 0
BEGIN
    EXEC sp_OAGetErrorInfo NULL, @source OUTPUT, @description OUTPUT;
    RAISERROR(N'WMI query "%s" in %s failed with 0x%08X: %s %s', 16, 1, @wql, @namespace, @hr, @source, @description);
    RETURN;
END

EXEC sp_OADestroy @objects;
EXEC sp_OADestroy @services;
EXEC sp_OADestroy @locator;

IF @asNamedValues = 1
    SELECT name AS Name, ISNULL(value, N'') AS Value FROM @rows WHERE name <> N'ObjectInfoAsOf' ORDER BY id;
ELSE
    SELECT line FROM @rows ORDER BY id;
