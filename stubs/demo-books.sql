-- STAND-IN DATA, not a product part: the demo server's two AutoCount books for the SQL Server stand-in, loaded by
-- `sqlserver.py load` into the tables of autocount.sql. Each book holds reward gifts and stock issues, receipts,
-- deposits and refunds, top-up cash sales with their payments, a credit note and refund, the three vouchers and
-- the setup tables, and rows that the connector must flag: a cancelled sale and receipt, a receipt whose cash book
-- link is broken, a debtor name that is not a plate, a tracked reference that appears twice and one that is absent.
\connect AED_PARK
INSERT INTO Location VALUES ('PARK','Park workshop','T'),('STORE','Old store','F');
INSERT INTO ItemGroup VALUES ('MCCTOPUP','Member top-up vouchers','500-1000','440-10000','510-1000','600-1000'),('GIFT','Reward gifts','500-2000','500-2000','510-2000','600-2000');
INSERT INTO Item (AutoKey,ItemCode,DocKey,Description,ItemGroup,BaseUOM,SalesUOM,IsActive,StockControl,Discontinued,HasBatchNo,HasSerialNo,TaxCode,SSTTaxCode,GSTExempt,TariffCode,Classification,BonusPoint,IsSalesItem,IsPurchaseItem,CreatedTimeStamp,LastModified) VALUES
 (1,'GALSAREN-REWARD-001',101,'Reward umbrella','GIFT','UNIT','UNIT','T','T','F','F','F',NULL,NULL,'F',NULL,NULL,0,'F','T','2026-09-01 09:00:00','2026-09-01 09:00:00'),
 (2,'GALSAREN-REWARD-002',102,'Reward cap','GIFT','UNIT','UNIT','T','T','F','F','F',NULL,NULL,'F',NULL,NULL,0,'F','T','2026-09-01 09:00:00','2026-09-01 09:00:00'),
 (3,'GALSAREN-REWARD-003',103,'Reward tumbler','GIFT','UNIT','UNIT','T','T','T','F','F',NULL,NULL,'F',NULL,NULL,0,'F','T','2026-09-01 09:00:00','2026-10-30 17:00:00'),
 (4,'OIL-5W30',104,'Engine oil 5W-30','OIL','LITRE','LITRE','T','T','F','F','F','SV-6','SV-6','F','2710.19','022',1,'T','T','2026-09-01 09:00:00','2026-09-01 09:00:00'),
 (11,'Voucher00001',111,'Top-up voucher RM10','MCCTOPUP','UNIT','UNIT','T','F','F','F','F','NTX','NTX','T',NULL,'022',0,'T','F','2026-09-20 10:00:00','2026-09-20 10:00:00'),
 (12,'Voucher00002',112,'Top-up voucher RM50','MCCTOPUP','UNIT','UNIT','T','F','F','F','F','NTX','NTX','T',NULL,'022',0,'T','F','2026-09-20 10:00:00','2026-09-20 10:00:00'),
 (13,'Voucher00003',113,'Top-up voucher RM100','MCCTOPUP','UNIT','UNIT','T','F','F','F','F','NTX','NTX','T',NULL,'022',0,'T','F','2026-09-20 10:00:00','2026-09-20 10:00:00');
INSERT INTO ItemUOM (AutoKey,ItemCode,UOM,Rate,Price,MinSalePrice,TaxCode,BonusPointQty) VALUES
 (1,'GALSAREN-REWARD-001','UNIT',1,0,0,NULL,0),(2,'GALSAREN-REWARD-002','UNIT',1,0,0,NULL,0),(3,'GALSAREN-REWARD-003','UNIT',1,0,0,NULL,0),
 (4,'OIL-5W30','LITRE',1,38.5,30,'SV-6',1),(11,'Voucher00001','UNIT',1,10,10,'NTX',0),(12,'Voucher00002','UNIT',1,50,50,'NTX',0),(13,'Voucher00003','UNIT',1,100,100,'NTX',0);
INSERT INTO ItemBatchBalQty VALUES (1,'GALSAREN-REWARD-001','UNIT','PARK',NULL,18),(2,'GALSAREN-REWARD-002','UNIT','PARK',NULL,9),(3,'GALSAREN-REWARD-002','UNIT','STORE',NULL,2),(4,'OIL-5W30','LITRE','PARK',NULL,120);
INSERT INTO ISS VALUES (501,'ISS-000101','2026-10-06','GALSAREN-RD-000101','Reward for member 60123456789','F','2026-10-06 11:02:10.250','ADVISOR1'),
 (502,'ISS-000102','2026-10-09','GALSAREN-RD-000102','Entered twice, cancelled','T','2026-10-09 15:40:00','ADVISOR2'),
 (503,'ISS-000103','2026-11-03','GALSAREN-RD-000103','Reward cap with oil sample','F','2026-11-03 10:15:00','ADVISOR1');
INSERT INTO ISSDTL VALUES (5011,501,'GALSAREN-REWARD-001','UNIT','PARK',1),(5021,502,'GALSAREN-REWARD-001','UNIT','PARK',1),(5031,503,'GALSAREN-REWARD-002','UNIT','PARK',1),(5032,503,'OIL-5W30','LITRE','PARK',1);
INSERT INTO StockDTL VALUES (9001,'GALSAREN-REWARD-001','UNIT','PARK',20,'2026-09-02','RC',401,4011),(9002,'GALSAREN-REWARD-002','UNIT','PARK',12,'2026-09-02','RC',401,4012),
 (9003,'GALSAREN-REWARD-001','UNIT','PARK',-1,'2026-10-06','IS',501,5011),(9004,'GALSAREN-REWARD-002','UNIT','PARK',-1,'2026-11-03','IS',503,5031),(9005,'GALSAREN-REWARD-002','UNIT','STORE',2,'2026-09-02','RC',401,4013),
 (9006,'GALSAREN-REWARD-001','UNIT','PARK',-1,'2026-10-09','IS',502,5021),(9007,'GALSAREN-REWARD-002','UNIT','PARK',-2,'2026-11-20','AJ',601,6011);
INSERT INTO CS (DocKey,DocNo,DocDate,DebtorCode,DebtorName,Ref,Description,Phone1,BranchCode,SalesLocation,CurrencyCode,CurrencyRate,Total,LocalTotal,Tax,LocalTax,RoundAdj,FinalTotal,Footer1Param,Footer1Amt,Footer1LocalAmt,Cancelled,PostToGL,DocStatus,ToDocType,ToDocKey,ReferPaymentDocKey,ReferDocKey,CreatedTimeStamp,CreatedUserID,LastModified,LastModifiedUserID) VALUES
 (1001,'CS-001001','2026-10-05','300-C001','Walk-in member','MCC-TU-0123456789ABCDEF-FEDCBA9876543210','Top-up RM50','60123456789','','PARK','MYR',1,50,50,0,0,0,50,NULL,NULL,NULL,'F','T','A',NULL,NULL,2001,NULL,'2026-10-05 10:15:00.123','CASHIER1','2026-10-05 10:15:00.123','CASHIER1'),
 (1002,'CS-001002','2026-10-12','300-C001','WXY 1234','MCC-TU-1111111111111111-2222222222222222','Top-up RM10','60198765432','','PARK','MYR',1,10,10,0,0,0,10,NULL,NULL,NULL,'F','T','A',NULL,NULL,2002,NULL,'2026-10-12 16:20:00','CASHIER2','2026-10-12 16:20:00','CASHIER2'),
 (1003,'CS-001003','2026-10-20','300-C001','Walk-in member','MCC-TU-3333333333333333-4444444444444444','Top-up RM100','60111222333','','PARK','MYR',1,100,100,0,0,0,100,NULL,NULL,NULL,'F','T','A',NULL,NULL,2003,NULL,'2026-10-20 09:05:00','CASHIER1','2026-10-20 09:05:00','CASHIER1'),
 (1004,'CS-001004','2026-10-20','300-C001','Walk-in member','MCC-TU-3333333333333333-4444444444444444','Top-up RM100 keyed twice','60111222333','','PARK','MYR',1,100,100,0,0,0,100,NULL,NULL,NULL,'F','T','A',NULL,NULL,2004,NULL,'2026-10-20 09:07:30','CASHIER1','2026-10-20 09:07:30','CASHIER1'),
 (1005,'CS-001005','2026-11-02','300-C001','Walk-in member','GALSAREN-TU-001005','Top-up RM100, receipt link under review','60155566677','','PARK','MYR',1,100,100,0,0,0,100,'SVC',0,0,'F','T','A',NULL,NULL,2005,NULL,'2026-11-02 14:00:00','CASHIER2','2026-11-02 14:00:00','CASHIER2'),
 (1006,'CS-001006','2026-11-10','300-C001','Walk-in member','GALSAREN-TU-001006','Top-up RM10, cancelled','60177788899','','PARK','MYR',1,10,10,0,0,0,10,NULL,NULL,NULL,'T','T','A',NULL,NULL,2006,NULL,'2026-11-10 12:00:00','CASHIER1','2026-11-10 12:30:00','CASHIER1'),
 (1007,'CS-001007','2026-11-18','300-C001','KL 88','','Oil change','60122233344','','PARK','MYR',1,77,77,4.62,4.62,0.01,81.63,NULL,NULL,NULL,'F','T','A',NULL,NULL,2007,NULL,'2026-11-18 17:45:00','CASHIER2','2026-11-18 17:45:00','CASHIER2');
INSERT INTO CSDTL (DtlKey,DocKey,Seq,ItemCode,Location,Description,UOM,Rate,Qty,FOCQty,UnitPrice,DiscountAmt,ExtraDiscountAmt,SubTotal,LocalSubTotal,TaxCode,Tax,LocalTax,AccNo) VALUES
 (1101,1001,1,'Voucher00002','PARK','Top-up voucher RM50','UNIT',1,1,0,50,0,0,50,50,'NTX',0,0,'440-10000'),(1102,1002,1,'Voucher00001','PARK','Top-up voucher RM10','UNIT',1,1,0,10,0,0,10,10,'NTX',0,0,'440-10000'),
 (1103,1003,1,'Voucher00003','PARK','Top-up voucher RM100','UNIT',1,1,0,100,0,0,100,100,'NTX',0,0,'440-10000'),(1104,1004,1,'Voucher00003','PARK','Top-up voucher RM100','UNIT',1,1,0,100,0,0,100,100,'NTX',0,0,'440-10000'),
 (1105,1005,1,'Voucher00003','PARK','Top-up voucher RM100','UNIT',1,1,0,100,0,0,100,100,'NTX',0,0,'440-10000'),(1106,1006,1,'Voucher00001','PARK','Top-up voucher RM10','UNIT',1,1,0,10,0,0,10,10,'NTX',0,0,'440-10000'),
 (1107,1007,1,'OIL-5W30','PARK','Engine oil 5W-30','LITRE',1,2,0,38.5,0,0,77,77,'SV-6',4.62,4.62,'500-1000');
INSERT INTO ARPayment (DocKey,DocNo,DocDate,DebtorCode,Description,BranchCode,CurrencyCode,ToHomeRate,PaymentAmt,LocalPaymentAmt,UnappliedAmt,RefundAmt,WithholdingTax,Cancelled,DocStatus,GLTrxID,CBKey,SourceType,SourceKey,CreatedTimeStamp,LastModified) VALUES
 (2001,'OR-002001','2026-10-05','300-C001','Payment for CS-001001','','MYR',1,50,50,0,0,0,'F','A',7001,3001,'CS',1001,'2026-10-05 10:15:05','2026-10-05 10:15:05'),
 (2002,'OR-002002','2026-10-12','300-C001','Payment for CS-001002','','MYR',1,10,10,0,10,0,'F','A',7002,3002,'CS',1002,'2026-10-12 16:20:05','2026-10-15 11:00:00'),
 (2003,'OR-002003','2026-10-20','300-C001','Payment for CS-001003','','MYR',1,100,100,0,0,0,'F','A',7003,3003,'CS',1003,'2026-10-20 09:05:05','2026-10-20 09:05:05'),
 (2004,'OR-002004','2026-10-20','300-C001','Payment for CS-001004','','MYR',1,100,100,0,0,0,'F','A',7004,3004,'CS',1004,'2026-10-20 09:07:35','2026-10-20 09:07:35'),
 (2005,'OR-002005','2026-11-02','300-C001','Payment for CS-001005','','MYR',1,100,100,0,0,0,'F','A',7005,3005,'CS',1005,'2026-11-02 14:00:05','2026-11-02 14:00:05'),
 (2006,'OR-002006','2026-11-10','300-C001','Payment for CS-001006, cancelled','','MYR',1,10,10,0,0,0,'T','A',7006,3006,'CS',1006,'2026-11-10 12:00:05','2026-11-10 12:30:00'),
 (2007,'OR-002007','2026-11-18','300-C001','Payment for CS-001007','PJA 7788','MYR',1,81.63,81.63,0,0,0,'F','A',7007,3007,'CS',1007,'2026-11-18 17:45:05','2026-11-18 17:45:05'),
 (2008,'OR-002008','2026-11-25','300-D017','Balance paid from deposit DP-006001','','MYR',1,120,120,0,0,0,'F','A',7008,NULL,NULL,NULL,'2026-11-25 10:00:00','2026-11-25 10:00:00');
INSERT INTO ARPaymentDTL (DtlKey,DocKey,Seq,PaymentMethod,PaymentAmt,LocalPaymentAmt,BankCharge,ToBankRate,DepositDocKey,IsRCHQ) VALUES
 (2101,2001,1,'CASH',50,50,0,1,NULL,'F'),(2102,2002,1,'CASH',10,10,0,1,NULL,'F'),(2103,2003,1,'CASH',100,100,0,1,NULL,'F'),(2104,2004,1,'CASH',100,100,0,1,NULL,'F'),
 (2105,2005,1,'VISA 411122223333',100,100,0,1,NULL,'F'),(2106,2006,1,'CASH',10,10,0,1,NULL,'F'),(2107,2007,1,'CASH',81.63,81.63,0,1,NULL,'F'),(2108,2008,1,'DEPOSIT',120,120,0,1,6001,'F');
INSERT INTO ARInvoice VALUES (8001,'IV-008001','2026-10-05','300-C001','Cash sale CS-001001','MYR',1,50,50,0,'F','A',7101,'CS',1001,'2026-10-05','2026-10-05 10:15:00','2026-10-05 10:15:00');
INSERT INTO ARPaymentKnockOff VALUES (2201,2001,'RI',8001,50,50,0,'2026-10-05',1),(2202,2008,'RI',8002,120,120,0,'2026-11-25',1);
INSERT INTO CB VALUES
 (3001,'CB-003001','2026-10-05','OR','OR-002001','RP',2001,'MYR',1,50,50,'F',7201,'310-0000','2026-10-05 10:15:05','2026-10-05 10:15:05'),
 (3002,'CB-003002','2026-10-12','OR','OR-002002','RP',2002,'MYR',1,10,10,'F',7202,'310-0000','2026-10-12 16:20:05','2026-10-12 16:20:05'),
 (3003,'CB-003003','2026-10-20','OR','OR-002003','RP',2003,'MYR',1,100,100,'F',7203,'310-0000','2026-10-20 09:05:05','2026-10-20 09:05:05'),
 (3004,'CB-003004','2026-10-20','OR','OR-002004','RP',2004,'MYR',1,100,100,'F',7204,'310-0000','2026-10-20 09:07:35','2026-10-20 09:07:35'),
 (3005,'CB-003005','2026-11-02','OR','OR-002005, relinked by hand','RP',2999,'MYR',1,100,100,'F',7205,'310-0000','2026-11-02 14:00:05','2026-11-04 09:00:00'),
 (3006,'CB-003006','2026-11-10','OR','OR-002006','RP',2006,'MYR',1,10,10,'T',7206,'310-0000','2026-11-10 12:00:05','2026-11-10 12:30:00'),
 (3007,'CB-003007','2026-11-18','OR','OR-002007','RP',2007,'MYR',1,81.63,81.63,'F',7207,'310-0000','2026-11-18 17:45:05','2026-11-18 17:45:05'),
 (3101,'CB-003101','2026-10-15','PV','RF-005001','RF',5001,'MYR',1,10,10,'F',7301,'310-0000','2026-10-15 11:00:00','2026-10-15 11:00:00'),
 (3201,'CB-003201','2026-10-28','OR','DP-006001','RS',6001,'MYR',1,200,200,'F',7401,'310-0000','2026-10-28 15:00:00','2026-10-28 15:00:00'),
 (3301,'CB-003301','2026-11-26','PV','DR-006101','RU',6101,'MYR',1,30,30,'F',7501,'310-0000','2026-11-26 10:00:00','2026-11-26 10:00:00');
INSERT INTO ARDeposit VALUES (6001,'DP-006001','2026-10-28','300-D017','Deposit for panel repair','MYR',1,200,'F',7401,3201);
INSERT INTO ARDepositPaymentDTL VALUES (6011,6001,'CASH',200,1,'F');
INSERT INTO CN (DocKey,DocNo,DocDate,DebtorCode,DebtorName,Ref,Description,Reason,OurInvoiceNo,CNType,CurrencyCode,CurrencyRate,Total,LocalTotal,LocalTax,FinalTotal,Cancelled,PostToGL,DocStatus,ReferDocKey,CreatedTimeStamp,LastModified) VALUES
 (4001,'CN-004001','2026-10-15','300-C001','WXY 1234','MCC-TU-1111111111111111-2222222222222222','Top-up refund','MCC-RF-AAAAAAAAAAAAAAAAAA','CS-001002','RETURN','MYR',1,10,10,0,10,'F','T','A',4101,'2026-10-15 10:55:00','2026-10-15 10:55:00');
INSERT INTO CNDTL (DtlKey,DocKey,Seq,ItemCode,Location,Description,UOM,Qty,UnitPrice,SubTotal,LocalSubTotal,TaxCode,LocalTax,AccNo,FromDocType,FromDocNo,FromDocDtlKey) VALUES
 (4011,4001,1,'Voucher00001','PARK','Top-up voucher RM10','UNIT',1,10,10,10,'NTX',0,'440-10000','CS','CS-001002',1102);
INSERT INTO ARCN VALUES (4101,'CN-004001','2026-10-15','300-C001','Credit note CN-004001','MYR',1,10,10,0,'F','A',7102,'CN',4001,'2026-10-15 10:55:00','2026-10-15 10:55:00');
INSERT INTO ARRefund VALUES (5001,'RF-005001','2026-10-15','300-C001','Refund of top-up','MCC-RF-AAAAAAAAAAAAAAAAAA','','MYR',1,10,10,'F','A',7103,3101,'2026-10-15 11:00:00','2026-10-15 11:00:00');
INSERT INTO ARRefundDTL VALUES (5011,5001,1,'CASH',NULL,10,10,0,1,'F');
INSERT INTO ARRefundKnockOff VALUES (5101,5001,'RC',4101,10,10,'2026-10-15',1);
INSERT INTO ARRefundKnockOffDetail VALUES (5201,5101,'CN',4001,10,10,1);
INSERT INTO ARDepositRefund VALUES (6101,6001,'DR-006101','2026-11-26',30,3301);
INSERT INTO ARDepositRefundPaymentDTL VALUES (6111,6101,'CASH',30,1,'F');
INSERT INTO TaxCode VALUES ('NTX','Not taxable','NONE',0,'T','T','F'),('SV-6','Service tax 6%','SST',6,'T','F','T');
INSERT INTO GLMast VALUES ('440-10000',NULL,'Top-up voucher liability','CL','DEP','MYR','T'),('320-00000',NULL,'Cash in hand','CA','CASH','MYR','T'),('500-1000',NULL,'Sales','SL',NULL,'MYR','T'),('510-1000',NULL,'Sales return','SL',NULL,'MYR','T');
INSERT INTO AccType VALUES ('CA','Current assets','T','T'),('CL','Current liabilities','T','F'),('SL','Sales','F','F');
INSERT INTO PaymentMethod VALUES ('CASH','Cash','CASH','320-00000','MYR','T'),('VISA 411122223333','Terminal card batch','CARD','310-0000','MYR','T'),('DEPOSIT','Customer deposit','DEPOSIT',NULL,'MYR','T');
INSERT INTO Currency VALUES ('MYR','Ringgit','RM',1,1,'T');
INSERT INTO DocNoFormat VALUES ('Cash sale','CS','CS-<000000>',1008,'T'),('Receipt','RP','OR-<000000>',2009,'T'),('Credit note','CN','CN-<000000>',4002,'T'),('Refund','RF','RF-<000000>',5002,'T');
INSERT INTO FiscalYear VALUES ('FY2026','2026-01-01','2026-12-31','T');
INSERT INTO Debtor VALUES ('300-C001','Cash sales','CASH','MYR','T'),('300-D017','Fleet customer','TRADE','MYR','T');
INSERT INTO MemberType VALUES ('STANDARD','Standard member',1,'T');
INSERT INTO MemberBalPoint VALUES ('M0001',120);
INSERT INTO MemberBalPointTrans VALUES (1,'M0001','CS',1007,77);
INSERT INTO PointTrans VALUES (1,'M0001','2026-11-18',77,'CS',1007);

\connect AED_RIVER
INSERT INTO Location VALUES ('RIVER','Riverside workshop','T');
INSERT INTO ItemGroup VALUES ('MCCTOPUP','Member top-up vouchers','500-1000','440-10000','510-1000','600-1000');
INSERT INTO Item (AutoKey,ItemCode,DocKey,Description,ItemGroup,BaseUOM,SalesUOM,IsActive,StockControl,Discontinued,HasBatchNo,HasSerialNo,TaxCode,GSTExempt,BonusPoint,IsSalesItem,IsPurchaseItem,CreatedTimeStamp,LastModified) VALUES
 (1,'GALSAREN-REWARD-001',101,'Reward umbrella','GIFT','UNIT','UNIT','T','T','F','F','F',NULL,'F',0,'F','T','2026-09-01 09:00:00','2026-09-01 09:00:00'),
 (11,'Voucher00001',111,'Top-up voucher RM10','MCCTOPUP','UNIT','UNIT','T','F','F','F','F','NTX','T',0,'T','F','2026-09-20 10:00:00','2026-09-20 10:00:00'),
 (12,'Voucher00002',112,'Top-up voucher RM50','MCCTOPUP','UNIT','UNIT','T','F','F','F','F','NTX','T',0,'T','F','2026-09-20 10:00:00','2026-09-20 10:00:00'),
 (13,'Voucher00003',113,'Top-up voucher RM100','MCCTOPUP','PCS','PCS','T','F','F','F','F','NTX','T',0,'T','F','2026-09-20 10:00:00','2026-09-20 10:00:00');
INSERT INTO ItemUOM (AutoKey,ItemCode,UOM,Rate,Price,TaxCode) VALUES (1,'GALSAREN-REWARD-001','UNIT',1,0,NULL),(11,'Voucher00001','UNIT',1,10,'NTX'),(12,'Voucher00002','UNIT',1,50,'NTX'),(13,'Voucher00003','PCS',1,100,'NTX');
INSERT INTO ItemBatchBalQty VALUES (1,'GALSAREN-REWARD-001','UNIT','RIVER',NULL,6);
INSERT INTO ISS VALUES (511,'ISS-000201','2026-11-12','GALSAREN-RD-000201','Reward for member 60133344455','F','2026-11-12 09:30:00','ADVISOR3');
INSERT INTO ISSDTL VALUES (5111,511,'GALSAREN-REWARD-001','UNIT','RIVER',1);
INSERT INTO StockDTL VALUES (9101,'GALSAREN-REWARD-001','UNIT','RIVER',7,'2026-09-02','RC',411,4111),(9102,'GALSAREN-REWARD-001','UNIT','RIVER',-1,'2026-11-12','IS',511,5111);
INSERT INTO CS (DocKey,DocNo,DocDate,DebtorCode,DebtorName,Ref,Description,Phone1,BranchCode,SalesLocation,CurrencyCode,CurrencyRate,Total,LocalTotal,LocalTax,RoundAdj,FinalTotal,Cancelled,PostToGL,DocStatus,ReferPaymentDocKey,CreatedTimeStamp,LastModified) VALUES
 (1201,'CS-001201','2026-11-21','300-C001','Walk-in member','MCC-TU-ABCDEF0123456789-0011223344556677','Top-up RM50','60133344455','','RIVER','MYR',1,50,50,0,0,50,'F','T','A',2201,'2026-11-21 11:11:11.500','2026-11-21 11:11:11.500');
INSERT INTO CSDTL (DtlKey,DocKey,Seq,ItemCode,Location,UOM,Rate,Qty,FOCQty,UnitPrice,DiscountAmt,ExtraDiscountAmt,SubTotal,LocalSubTotal,TaxCode,LocalTax,AccNo) VALUES (1301,1201,1,'Voucher00002','RIVER','UNIT',1,1,0,50,0,0,50,50,'NTX',0,'440-10000');
INSERT INTO ARPayment (DocKey,DocNo,DocDate,DebtorCode,CurrencyCode,ToHomeRate,PaymentAmt,LocalPaymentAmt,RefundAmt,WithholdingTax,Cancelled,DocStatus,GLTrxID,CBKey,SourceType,SourceKey,CreatedTimeStamp,LastModified) VALUES
 (2201,'OR-002201','2026-11-21','300-C001','MYR',1,50,50,0,0,'F','A',7601,3401,'CS',1201,'2026-11-21 11:11:20','2026-11-21 11:11:20');
INSERT INTO ARPaymentDTL (DtlKey,DocKey,Seq,PaymentMethod,PaymentAmt,LocalPaymentAmt,ToBankRate,IsRCHQ) VALUES (2301,2201,1,'CASH',50,50,1,'F');
INSERT INTO CB VALUES (3401,'CB-003401','2026-11-21','OR','OR-002201','RP',2201,'MYR',1,50,50,'F',7701,'310-0000','2026-11-21 11:11:20','2026-11-21 11:11:20');
INSERT INTO TaxCode VALUES ('NTX','Not taxable','NONE',0,'T','T','F');
INSERT INTO GLMast VALUES ('440-10000',NULL,'Top-up voucher liability','CL','DEP','MYR','T'),('320-00000',NULL,'Cash in hand','CA','CASH','MYR','T'),('500-1000',NULL,'Sales','SL',NULL,'MYR','T');
INSERT INTO AccType VALUES ('CA','Current assets','T','T'),('CL','Current liabilities','T','F'),('SL','Sales','F','F');
INSERT INTO PaymentMethod VALUES ('CASH','Cash','CASH','320-00000','MYR','T');
INSERT INTO Currency VALUES ('MYR','Ringgit','RM',1,1,'T');
INSERT INTO FiscalYear VALUES ('FY2026','2026-01-01','2026-12-31','T');
INSERT INTO Debtor VALUES ('300-C001','Cash sales','CASH','MYR','T');
