IF OBJECT_ID(N'Common.p_UpdateUser', N'P') IS NOT NULL
    DROP PROCEDURE Common.p_UpdateUser;
GO
CREATE PROCEDURE Common.p_UpdateUser
    @UserID       int,
    @Name         nvarchar(256),
    @IsActive     bit,
    @EmailAddress nvarchar(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE Common.Users
    SET Name = @Name,
        Active = @IsActive,
        EmailAddress = @EmailAddress
    WHERE ID = @UserID
      AND UTCDeleted IS NULL;
END
GO
