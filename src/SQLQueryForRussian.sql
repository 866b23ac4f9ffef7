-- Russian data localization
INSERT INTO Misc (Name, Description) VALUES ('LanguageUpdate', 'RU')
GO
