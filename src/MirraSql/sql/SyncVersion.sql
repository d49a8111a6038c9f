-- The tracking table that `mirrasql run` reads and writes: one row per table, holding the highest
-- versionnumber copied and the counts of the last run. Run this once on each destination database;
-- for a profile other than dbo, put that schema in place of [dbo].
CREATE TABLE [dbo].[SyncVersion] (
    [SchemaName] NVARCHAR(128) NOT NULL,
    [TableName] NVARCHAR(128) NOT NULL,
    [Version] BIGINT NOT NULL,
    [RowCount] INT NULL,
    [Added] INT NULL,
    [Updated] INT NULL,
    [Deleted] INT NULL,
    CONSTRAINT [PK_SyncVersion] PRIMARY KEY CLUSTERED ([SchemaName], [TableName])
)
