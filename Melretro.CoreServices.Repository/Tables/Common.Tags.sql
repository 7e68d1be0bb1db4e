IF OBJECT_ID(N'Common.Tags', N'U') IS NULL
    CREATE TABLE Common.Tags
    (
        ID   int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Tags PRIMARY KEY,
        Name nvarchar(128) NOT NULL CONSTRAINT UQ_Tags_Name UNIQUE
    );
GO
