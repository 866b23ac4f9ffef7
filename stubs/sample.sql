-- Sample database for the stand-in SQL Server: sqlite3 data/URT.db < stubs/sample.sql
CREATE TABLE Misc (Name NVARCHAR(50), Description NVARCHAR(255));
INSERT INTO Misc (Name, Description) VALUES ('Version', '2.4.1.000');
