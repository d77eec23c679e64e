-- The program's database (SQL Server): the tables and columns that src/Program.cs reads and writes.
create table Iqvia_setting
(
    IsLive int,
    SFTPUrl varchar(100),
    SFTPLogin varchar(50),
    SFTPPassword varchar(50),
    SFTPSendingDir varchar(100)
)
GO
create table rx_master
(
    RecordID int identity(1,1) primary key,
    TransmitCode varchar(20)
)
GO
create table RX_Pharmacy
(
    RecordID int identity(1,1) primary key,
    Name varchar(100),
    NCPDP varchar(7),
    NPI varchar(10),
    Zip varchar(10),
    ServiceType int,
    IqviaFullUpload int,
    IqviaFullUploadStartDate datetime,
    IqviaFullUploadEndDate datetime
)
GO
create table Rx_PhNcpdp
(
    RecordID int identity(1,1) primary key,
    NCPDP varchar(7),
    NPI varchar(10),
    Active int
)
GO
create table RX_Process
(
    RecordID int identity(1,1) primary key,
    RxPrintID varchar(20),
    RxRefillID varchar(5),
    RxStatus int,
    InsurancePlanId int,
    NCPDP varchar(7),
    PatientID varchar(20),
    FName varchar(50),
    LName varchar(50),
    DOB datetime,
    Gender int,
    Address varchar(100),
    Zip varchar(10),
    Drug_Name varchar(100),
    NDC_ProductID varchar(20),
    Compound_Drug int,
    QtyFilled decimal(12,3),
    Days int,
    Refills varchar(5),
    Cost decimal(12,2),
    Total decimal(12,2),
    Written_Date datetime,
    Fill_Date datetime,
    PrFName varchar(50),
    PrLName varchar(50),
    PrCity varchar(50),
    NPI varchar(10),
    DEA_Number varchar(20),
    State_License varchar(20),
    IqviaUpload int
)
GO
create view RXv_Process as select RX_Process.*, RX_Process.RecordID as RxID from RX_Process
GO
create table Rx_ClaimTransmission
(
    RecordID int identity(1,1) primary key,
    RxID int,
    TransactionType varchar(2),
    IsCOB int,
    ReversedClaimTransmitID varchar(20),
    Request varchar(4000),
    ParticularRequest varchar(4000),
    Response varchar(4000),
    CreatedDate datetime
)
GO
create table Rx_NetRx
(
    RecordID int identity(1,1) primary key,
    RxID int,
    AcceptedClaimID int,
    TransmissionDate datetime,
    IsSent int
)
GO
create table Rx_DailyActivityLog
(
    LogType varchar(50),
    Description varchar(4000)
)
GO
