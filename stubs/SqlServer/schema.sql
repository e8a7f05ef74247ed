-- Schema of the SQL Server stand-in (written for this repo, not the real database): the tables
-- the plug-in's raw SQL names, applied to the SQLite file each time the stand-in starts.
CREATE TABLE IF NOT EXISTS pimProductLookup (
    pimProductId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ProductName NVARCHAR(255) NOT NULL
);
