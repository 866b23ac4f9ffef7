-- Release 2.4.3.002 (service pack 4)
UPDATE Misc SET Description = '2.4.3.002' WHERE Name = 'Version'
GO
