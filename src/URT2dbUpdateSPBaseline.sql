-- Release 2.4.2.000 (baseline)
UPDATE Misc SET Description = '2.4.2.000' WHERE Name = 'Version'
GO
