-- Adds the instance named @Name (upper case) or, when it exists, takes the new values: a NULL
-- Owner, Location or Comments and a Rank of 0 keep the stored value, and the first-seen time
-- only moves earlier. Either way the instance is marked seen now. Returns one row: ID and
-- Action ('Inserted', 'Updated' or 'None').
IF OBJECT_ID(N'Common.p_CreateInstance', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_CreateInstance;
GO
CREATE PROCEDURE Common.p_CreateInstance
    @Name      nvarchar(256),
    @Rank      int,
    @FirstSeen datetime,
    @Owner     nvarchar(256),
    @Location  nvarchar(256),
    @Comments  nvarchar(2000)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;

    DECLARE @ID int;
    DECLARE @Action nvarchar(16) = N'None';

    BEGIN TRANSACTION;

    SELECT @ID = ID
    FROM Common.Instances WITH (UPDLOCK, HOLDLOCK)
    WHERE Name = @Name;

    IF @ID IS NULL
    BEGIN
        INSERT INTO Common.Instances (Name, [Rank], UTCFirstSeen, UTCLastSeen, [Owner], Location, Comments)
        VALUES (@Name, @Rank, @FirstSeen, GETUTCDATE(), @Owner, @Location, @Comments);
        SET @ID = SCOPE_IDENTITY();
        SET @Action = N'Inserted';
    END
    ELSE
    BEGIN
        UPDATE Common.Instances
        SET [Rank] = CASE WHEN @Rank <> 0 THEN @Rank ELSE [Rank] END,
            UTCFirstSeen = CASE WHEN @FirstSeen < UTCFirstSeen THEN @FirstSeen ELSE UTCFirstSeen END,
            [Owner] = ISNULL(@Owner, [Owner]),
            Location = ISNULL(@Location, Location),
            Comments = ISNULL(@Comments, Comments)
        WHERE ID = @ID
          AND ((@Rank <> 0 AND @Rank <> [Rank])
               OR @FirstSeen < UTCFirstSeen
               OR (@Owner IS NOT NULL AND ([Owner] IS NULL OR @Owner <> [Owner]))
               OR (@Location IS NOT NULL AND (Location IS NULL OR @Location <> Location))
               OR (@Comments IS NOT NULL AND (Comments IS NULL OR @Comments <> Comments)));

        IF @@ROWCOUNT > 0
            SET @Action = N'Updated';

        UPDATE Common.Instances
        SET UTCLastSeen = GETUTCDATE()
        WHERE ID = @ID;
    END

    COMMIT TRANSACTION;

    SELECT @ID AS ID, @Action AS [Action];
END
GO
