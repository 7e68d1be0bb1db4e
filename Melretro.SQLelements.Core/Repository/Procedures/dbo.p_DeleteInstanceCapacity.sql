-- Deletes a capacity sample of an instance.
IF OBJECT_ID(N'dbo.p_DeleteInstanceCapacity', N'P') IS NOT NULL
    DROP PROCEDURE dbo.p_DeleteInstanceCapacity;
GO
CREATE PROCEDURE dbo.p_DeleteInstanceCapacity
    @instance_capacity_id int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE FROM dbo.instance_capacity WHERE instance_capacity_id = @instance_capacity_id;
END
GO
