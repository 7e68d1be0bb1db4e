-- Applies the requests in @SetXML, a DataContractSerializer document
--   <SetApplicationInstanceRequests ...>
--     <SetApplicationInstanceRequest i:type="...SetApplicationInstanceManaged">
--       <InstanceId>5</InstanceId><IsManaged>true</IsManaged>
--     </SetApplicationInstanceRequest> ...
-- (or IsIgnored instead of IsManaged; namespaces are matched with *:), in document order.
-- Managed and ignored exclude each other: setting one to true clears the other. Unknown
-- instances are skipped. Returns the application's links for the requested instances: AppID,
-- InstanceID, IsManaged, IsIgnored, UTCRegistered. No result set when the application is
-- unknown or deleted.
IF OBJECT_ID(N'Common.p_SetApplicationInstances', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_SetApplicationInstances;
GO
CREATE PROCEDURE Common.p_SetApplicationInstances
    @AppID  int,
    @SetXML nvarchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    IF NOT EXISTS (SELECT 1 FROM Common.Applications WHERE ID = @AppID AND UTCDeleted IS NULL)
        RETURN;

    DECLARE @xml xml = @SetXML;
    DECLARE @requests TABLE
    (
        Seq        int IDENTITY(1,1) NOT NULL PRIMARY KEY,
        InstanceID int NOT NULL,
        IsManaged  bit NULL,
        IsIgnored  bit NULL
    );

    INSERT INTO @requests (InstanceID, IsManaged, IsIgnored)
    SELECT n.value('(*:InstanceId)[1]', 'int'),
           n.value('(*:IsManaged)[1]', 'bit'),
           n.value('(*:IsIgnored)[1]', 'bit')
    FROM @xml.nodes('/*:SetApplicationInstanceRequests/*:SetApplicationInstanceRequest') AS x(n);

    DECLARE @Seq int = 1;
    DECLARE @Count int = (SELECT COUNT(*) FROM @requests);
    DECLARE @InstanceID int, @IsManaged bit, @IsIgnored bit;

    BEGIN TRANSACTION;

    WHILE @Seq <= @Count
    BEGIN
        SELECT @InstanceID = InstanceID, @IsManaged = IsManaged, @IsIgnored = IsIgnored
        FROM @requests
        WHERE Seq = @Seq;

        IF EXISTS (SELECT 1 FROM Common.Instances WHERE ID = @InstanceID)
        BEGIN
            IF NOT EXISTS (SELECT 1 FROM Common.ApplicationInstances WHERE AppID = @AppID AND InstanceID = @InstanceID)
                INSERT INTO Common.ApplicationInstances (AppID, InstanceID)
                VALUES (@AppID, @InstanceID);

            UPDATE Common.ApplicationInstances
            SET IsManaged = CASE WHEN @IsManaged IS NOT NULL THEN @IsManaged
                                 WHEN @IsIgnored = 1 THEN 0
                                 ELSE IsManaged END,
                IsIgnored = CASE WHEN @IsIgnored IS NOT NULL THEN @IsIgnored
                                 WHEN @IsManaged = 1 THEN 0
                                 ELSE IsIgnored END
            WHERE AppID = @AppID
              AND InstanceID = @InstanceID;
        END

        SET @Seq = @Seq + 1;
    END

    COMMIT TRANSACTION;

    SELECT a.AppID, a.InstanceID, a.IsManaged, a.IsIgnored, a.UTCRegistered
    FROM Common.ApplicationInstances a
    WHERE a.AppID = @AppID
      AND a.InstanceID IN (SELECT InstanceID FROM @requests)
    ORDER BY a.InstanceID;
END
GO
