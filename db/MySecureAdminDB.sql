-- The upload register (SQL Server database MySecureAdminDB on the FTP host).
create table IqviaFileUpload
(
    PharmacyName varchar(100),
    NCPDP varchar(7),
    FileName varchar(200),
    CreatedDate datetime
)
GO
