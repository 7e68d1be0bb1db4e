-- The sp_configure options of an instance.
IF OBJECT_ID(N'dbo.instance_configurations', N'U') IS NULL
    CREATE TABLE dbo.instance_configurations
    (
        instance_id      int           NOT NULL,
        configuration_id int           NOT NULL,
        name             nvarchar(35)  NOT NULL,
        value            int           NOT NULL,
        minimum          int           NOT NULL,
        maximum          int           NOT NULL,
        value_in_use     int           NOT NULL,
        description      nvarchar(255) NOT NULL,
        last_update      datetime      NOT NULL CONSTRAINT DF_instance_configurations_last_update DEFAULT GETUTCDATE(),
        CONSTRAINT PK_instance_configurations PRIMARY KEY (instance_id, configuration_id)
    );
GO
