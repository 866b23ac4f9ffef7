-- Polish data localization
INSERT INTO Misc (Name, Description) VALUES ('LanguageUpdate', 'PL')
GO
