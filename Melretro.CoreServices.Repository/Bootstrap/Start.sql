-- Runs first, on a connection to master: creates the repository database when it is missing
-- and switches to it; every later script runs on the same connection.
IF DB_ID(N'SQL_DATABASENAME') IS NULL
    CREATE DATABASE [SQL_DATABASENAME];
GO
USE [SQL_DATABASENAME];
GO
IF SCHEMA_ID(N'Common') IS NULL
    EXEC(N'CREATE SCHEMA Common');
GO
