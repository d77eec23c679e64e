-- Test data: one pharmacy, a cash fill and an insured fill (B1 claim and B2 reversal) of last week,
-- and a cash fill of three weeks ago. Last week runs from Saturday - 7 to Saturday - 1, where
-- Saturday = today - datepart(dw, today) % 7.
insert into Iqvia_setting(IsLive, SFTPUrl, SFTPLogin, SFTPPassword, SFTPSendingDir) values(1, '127.0.0.1', 'iqvia', 'secret', 'inbox');
insert into rx_master(TransmitCode) values('RETAIL');
insert into RX_Pharmacy(Name, NCPDP, NPI, Zip, ServiceType, IqviaFullUpload) values('Main Street Pharmacy', '1234567', '1111111111', '02101', 1, 0);
insert into Rx_PhNcpdp(NCPDP, NPI, Active) values('7654321', '2222222222', 1);
insert into RX_Process(RxPrintID, RxRefillID, RxStatus, InsurancePlanId, NCPDP, PatientID, FName, LName, DOB, Gender, Address, Zip, Drug_Name, NDC_ProductID, Compound_Drug, QtyFilled, Days, Refills, Cost, Total, Written_Date, Fill_Date, PrFName, PrLName, PrCity, NPI, DEA_Number, State_License, IqviaUpload)
values('100001', '0', 1, 0, '', 'P-100', 'Ann', 'Lee', '1970-03-04', 878, '1 Elm St', '02101', 'Amoxicillin 500 mg capsule extended pack', '00093-3109-01', 0, 30, 10, '2', 19.99, 19.99, dateadd(day, -(datepart(dw, getdate()) % 7) - 10, getdate()), dateadd(day, -(datepart(dw, getdate()) % 7) - 4, getdate()), 'Jim', 'Kay', 'Boston', '1234567893', 'AK1234563', 'MA123', 0);
insert into RX_Process(RxPrintID, RxRefillID, RxStatus, InsurancePlanId, NCPDP, PatientID, FName, LName, DOB, Gender, Address, Zip, Drug_Name, NDC_ProductID, Compound_Drug, QtyFilled, Days, Refills, Cost, Total, Written_Date, Fill_Date, PrFName, PrLName, PrCity, NPI, DEA_Number, State_License, IqviaUpload)
values('100002', '1', 1, 5, '7654321', 'P-200', 'John', 'Doe', '1950-01-01', 879, '2 Oak St', '02102', 'Lisinopril 10 mg', '00093-0150-01', 0, 30, 30, '3', 0, 5, dateadd(day, -(datepart(dw, getdate()) % 7) - 10, getdate()), dateadd(day, -(datepart(dw, getdate()) % 7) - 3, getdate()), 'Jane', 'Smith', 'Boston', '1234567893', 'AS1234563', 'MA456', 0);
insert into RX_Process(RxPrintID, RxRefillID, RxStatus, InsurancePlanId, NCPDP, PatientID, FName, LName, DOB, Gender, Address, Zip, Drug_Name, NDC_ProductID, Compound_Drug, QtyFilled, Days, Refills, Cost, Total, Written_Date, Fill_Date, PrFName, PrLName, PrCity, NPI, DEA_Number, State_License, IqviaUpload)
values('100003', '0', 1, 0, '', 'P-300', 'Bob', 'Ray', '1960-01-01', 0, '3 Ash St', '02103', 'Ibuprofen 200 mg', '00000-0000-00', 0, 10, 5, '0', 1, 1, dateadd(day, -(datepart(dw, getdate()) % 7) - 20, getdate()), dateadd(day, -(datepart(dw, getdate()) % 7) - 18, getdate()), 'Al', 'Bee', 'Boston', '1234567893', '', '', 0);
insert into Rx_ClaimTransmission(RxID, TransactionType, IsCOB, ParticularRequest, Response, CreatedDate) values(2, 'B1', 0,
'610014D0B1MEDDPRIME 1011234567893     20261208SOFTWARE01<1E><1C>AM04<1C>C2CARD12345<1C>C1GRP001<1C>C61<1E><1C>AM01<1C>C419500101<1C>CAJOHN<1C>CBDOE<1D><1E><1C>AM07<1C>EM1<1C>D2000123456<1C>E103<1C>D700093015001<1C>E730000<1C>D530<1C>D80<1C>DE20261201<1C>DJ1<1C>DI0<1C>EU0<1E><1C>AM03<1C>EZ01<1C>DB1234567893<1C>DRSMITH<1C>2JJANE<1C>2MBOSTON<1C>2NMA<1C>2P02101<1E><1C>AM11<1C>D9125{<1C>DC150{<1C>DN01<1E><1C>AM13<1C>WE02<1C>DOE119',
'D0B11A011234567893     20261208<1E><1C>AM20<1C>F4OK<1D><1E><1C>AM21<1C>ANP<1C>F3123456<1E><1C>AM23<1C>F550{<1C>F6120{<1C>F7100{<1C>F9170{<1C>FM03', getdate());
insert into Rx_NetRx(RxID, AcceptedClaimID, TransmissionDate, IsSent) values(2, 1, getdate(), 1);
insert into Rx_ClaimTransmission(RxID, TransactionType, IsCOB, Request, Response, CreatedDate) values(2, 'B2', 0,
'610014D0B2MEDDPRIME 1011234567893     20261208SOFTWARE01<1E><1C>AM04<1C>C2CARD12345<1C>C1GRP001<1D><1E><1C>AM07<1C>EM1<1C>D2000123456<1C>E103<1C>D700093015001',
'D0B21A011234567893     20261208<1E><1C>AM20<1C>F4REVERSED<1D><1E><1C>AM21<1C>ANA<1E><1C>AM23<1C>F9170}', getdate());
