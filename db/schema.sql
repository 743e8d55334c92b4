-- The pharmacy's local database: the tables and the view the program's jobs use, with only the
-- columns the code names. Flags the code compares with "1" are int; flags it reads as true/false
-- are bit; prices are written as quoted strings and kept as varchar.

create table rx_countrx (ClientConnectRunningTimer datetime null, AutoDrugPriceDate datetime null);

create table POS_CashLedger (RecordID int identity(1,1) primary key, Description int null,
    IsDailyBatchClosed int null, DailyBatchClosedDate datetime null);

create table rx_master (recordid int identity(1,1) primary key, description varchar(100) null, Code varchar(10) null);

create table RX_Pharmacy (RecordID int identity(1,1) primary key, Name varchar(100) null, NCPDP varchar(20) null,
    NPI varchar(20) null, Address varchar(200) null, City varchar(50) null, state int null, Zip varchar(10) null,
    EzMarFacilityID varchar(50) null, Phone varchar(20) null, Fax varchar(20) null, DEA varchar(20) null,
    IsLockLandalor int null, status int null, StoreName varchar(100) null, GroupName varchar(100) null,
    IsRunningMedispan int null, MedispanUpdateDate datetime null);

create table mModuleConfig (ModuleName varchar(50) null, servicestimeinterval varchar(200) null, otherInfo varchar(max) null);

create table RX_Miscellaneous (IsTestingEnv int null, DatabaseUpdateEmail varchar(200) null,
    AutoMedispanPriceUpdate int null, PdmpUploadAutoService int null, EmailFrom varchar(200) null,
    CCTo varchar(200) null, SMTPServer varchar(100) null, SMTPPort varchar(10) null, EmailPassword varchar(200) null,
    Apply_Verification_Queue int null, EmarTypePT varchar(1) null, IVRAutoRestartTime varchar(10) null,
    IVRActive bit null, IVRIPAddress varchar(50) null, IVRPortAddress varchar(10) null, IVRReplyOnIPAddress varchar(50) null);

create table DrugDBUpdateStatus (id int identity(1,1) primary key, TotalUpdated int null,
    LastUpdatedDate datetime null, IsUpdating int null, CreatedDT datetime null);

create table RX_PhrmRxProsessing (SwInstalledDate datetime null, Createddate datetime null,
    DataBaseBackupPath varchar(260) null, PMPFTPURL varchar(200) null, PMPEmail varchar(200) null,
    PDMPVersion varchar(10) null, FTPUserName varchar(100) null, FTPPassword varchar(100) null,
    PDMPUploadDir varchar(200) null, PDMPUploadMethod varchar(10) null, PMPFTPPort varchar(10) null,
    ScanRxPath varchar(260) null, status int null);

create table Lexi_CORE_GENDRUG_INGREDIENT (DRUG_ID varchar(20) null, INGREDIENT_DRUG_ID varchar(20) null,
    CREATE_DATE datetime null, UPDATE_DATE datetime null);

create table LEXI_ALLERGY_CLASS (WinRxID int identity(1,1) primary key, ALLERGY_CLASS_ID varchar(20) null, update_date datetime null);
create table LEXI_ALLERGY_CLASS_MAP (WinRxID int identity(1,1) primary key, ALLERGY_CLASS_ID varchar(20) null, update_date datetime null);
create table LEXI_ALLERGY_CLASS_GENDRUG (WinRxID int identity(1,1) primary key, ALLERGY_CLASS_ID varchar(20) null, DRUG_ID varchar(20) null, update_date datetime null);
create table LEXI_DRUGINT_INTERACTION (WinRxID int identity(1,1) primary key, DRUG_INTERACTION_ID varchar(20) null, update_date datetime null);
create table LEXI_DRUGINT_INTERACTION_GENDRUG (WinRxID int identity(1,1) primary key, DRUG_ID_1 varchar(20) null, DRUG_ID_2 varchar(20) null, DRUG_INTERACTION_ID varchar(20) null, update_date datetime null);
create table LEXI_DRUGINT_SEVERITY (WinRxID int identity(1,1) primary key, INT_SEVERITY_ID varchar(20) null, update_date datetime null);
create table LEXI_DUP_THERAPY_CLASS (WinRxID int identity(1,1) primary key, DTCLASS_ID varchar(20) null, update_date datetime null);
create table LEXI_DUP_THERAPY_CLASS_GENDRUG (WinRxID int identity(1,1) primary key, DTCLASS_ID varchar(20) null, DRUG_ID varchar(20) null, update_date datetime null);
create table LEXI_REF_WARNING_LABEL (WinRxID int identity(1,1) primary key, WARNING_LABEL_ID varchar(20) null, update_date datetime null);
create table LEXI_REF_WARNING_LABEL_GENPRODUCT (WinRxID int identity(1,1) primary key, WARNING_LABEL_ID varchar(20) null, GENPRODUCT_ID varchar(20) null, update_date datetime null);

create table sup_setting (IsDrugPriceUpdate int null, CustomerAccountNumber varchar(50) null,
    VendorAccountNumber varchar(50) null, VendorSFTPLogin varchar(100) null, VendorSFTPPassword varchar(100) null,
    VendorDrugPriceAccNo varchar(50) null, IsActive int null);

create table Rx_DailyActivityLog (RecordID int identity(1,1) primary key, LogType varchar(50) null,
    Description varchar(max) null, CreatedDate datetime null default getdate());

create table rx_drug (RecordID int identity(1,1) primary key, NDC_ProductID varchar(20) null, UPC varchar(20) null,
    Acquisition_Cost varchar(20) null, Drug_AWP varchar(20) null, Fed_Mec_Price varchar(20) null,
    Direct_Price varchar(20) null, AWPUpdatedDate datetime null, UpdateAWPOnline int null,
    McKessonItemNo varchar(50) null, CardinalItemNo varchar(50) null, Active_Drug int null,
    Drug_Name varchar(200) null, RxControlClass varchar(10) null);

create table pos_oneclickitem (Recordid int identity(1,1) primary key, UnitAcqCost varchar(20) null,
    Price varchar(20) null, NDC varchar(20) null, UPC varchar(20) null, BarCode varchar(50) null,
    McKessoItemNo varchar(50) null, CardinalItemNo varchar(50) null, Pkg_Size varchar(20) null,
    Manufacturer varchar(100) null, AWPpriceupdatedate datetime null, Is_Active int null, UpdateAWPOnline int null);

create table sup_vendordrugpricedetail (Recordid int identity(1,1) primary key, VendorAccNo varchar(50) null,
    VendorItemNumber varchar(50) null, NDC varchar(20) null, UPC varchar(20) null, DrugName varchar(200) null,
    Pack varchar(20) null, Size varchar(20) null, ItemType varchar(1) null, UnitOfMeasure varchar(20) null,
    AcqCost varchar(20) null, AWP varchar(20) null, OldAWP varchar(20) null, OldAcqCost varchar(20) null,
    Manufacture varchar(100) null, updated int null, CreatedDate datetime null);

create table rx_vendor (VendorName varchar(100) null, VendorAccNo varchar(50) null);

create table Rx_DrugPriceChangedHistory (RecordID int identity(1,1) primary key, PriceType varchar(10) null,
    DrugID int null, NDC varchar(20) null, AWP varchar(20) null, OldAWP varchar(20) null,
    AWPUpdatedDate datetime null, OldAWPDate datetime null, PriceChangedBy varchar(100) null,
    CreatedBy varchar(10) null, CreatedDate datetime null, NewAWPDate datetime null, NewAWP varchar(20) null);

create table rx_cloudbackupsetting (Recordid int identity(1,1) primary key, IsWinRar int null,
    CloudAccessKey varchar(100) null, CloudSecretKey varchar(100) null, CloudBucket varchar(100) null,
    BackupFileName varchar(100) null, CloudBackupStart varchar(10) null, CloudBackupEnd varchar(10) null,
    IsUploadBackup int null, RxImageBackupToCloud int null, ScanRxDailyBackupPath varchar(260) null,
    EsignDailyBackupPath varchar(260) null, DBBackupPath varchar(260) null, AmazonBackupDate datetime null);

create table ODB_PriceUpdate (NDC varchar(20) null, AWP varchar(20) null, CreatedDate datetime null, CreatedBy varchar(50) null);

create table Medispan_FullPrice (RecordID int identity(1,1) primary key, NDC varchar(20) null, Class varchar(10) null,
    Status varchar(1) null, Mfg varchar(100) null, GenericStatus varchar(10) null, Indicator varchar(1) null,
    Drug varchar(200) null, DosageForm varchar(50) null, Strength varchar(50) null, Strenghth_UOM varchar(20) null,
    UOM varchar(20) null, PkgSize varchar(20) null, Pkg_Qty varchar(20) null, last_change_date datetime null,
    AWP_A varchar(20) null, AWP_W varchar(20) null, AWP_H varchar(20) null, AWP_U varchar(20) null,
    AWP_D varchar(20) null, CreatedDate datetime null, Updated int null);

create table Medispan_IncrementalPrice (RecordID int identity(1,1) primary key, NDC varchar(20) null, Class varchar(10) null,
    Status varchar(1) null, Mfg varchar(100) null, GenericStatus varchar(10) null, Indicator varchar(1) null,
    Drug varchar(200) null, DosageForm varchar(50) null, Strength varchar(50) null, Strenghth_UOM varchar(20) null,
    UOM varchar(20) null, PkgSize varchar(20) null, Pkg_Qty varchar(20) null, last_change_date datetime null,
    AWP_A varchar(20) null, AWP_W varchar(20) null, AWP_H varchar(20) null, AWP_U varchar(20) null,
    AWP_D varchar(20) null, CreatedDate datetime null, Updated int null);

create table RX_Prescriber (RecordID int identity(1,1) primary key, Fname varchar(50) null, Lname varchar(50) null,
    NPI varchar(20) null, DEA_Number varchar(20) null, address varchar(200) null, city varchar(50) null,
    state varchar(10) null, zip varchar(10) null, office_phone varchar(20) null);

create table RX_Patient (RecordID int identity(1,1) primary key, FName varchar(50) null, LName varchar(50) null,
    Pname varchar(100) null, phone varchar(20) null, Work_Phone varchar(20) null, Cell_Phone varchar(20) null,
    SMS int null, dob datetime null, status int null, NexIpTel int null, NimbleRx int null,
    Address varchar(200) null, AddressLine2 varchar(200) null, city varchar(50) null, state int null, zip varchar(10) null);

create table mrxstatus (id int primary key, Shortdesc varchar(20) null, status varchar(50) null);

create table mRxDeliveryStatus (id int primary key, Status varchar(50) null);

create table rx_process (RecordID int identity(1,1) primary key, PatientID int null, DrugID int null,
    PrescriberID int null, RxPrintID varchar(20) null, rxgroupid varchar(20) null, rxsearchid varchar(20) null,
    RxRefillID varchar(5) null, IsVerified int null, ismigrated int null, insuranceplanid int null,
    rxstatus int null, Dispense_Status int null, PendingStatus int null, fill_date datetime null,
    Written_Date datetime null, due_date datetime null, Refill_Exp_Date datetime null, IsRefill int null,
    istransferout int null, Status int null, Days int null, Refills_Display varchar(10) null, refills int null,
    Orderedqty float null, QtyFilled float null, total varchar(20) null, copay varchar(20) null,
    QtyRem float null, SigInfo varchar(500) null, RxTotal varchar(20) null, ApprovedByIns varchar(20) null,
    nimblerx int null, VerifiedDate datetime null, VerifiedBy varchar(10) null, ProductVerifiedDate datetime null,
    ProductVerifiedByRPH varchar(10) null, ProductVerifiedBy varchar(10) null, IsProductVerify int null,
    ProductRemarks varchar(500) null, ScanRx varchar(max) null, barcode varchar(50) null);

create table rx_pmpprocess (RecordID int identity(1,1) primary key, RXID int null, FileName varchar(100) null, CreatedDate datetime null);

create table Rx_SMSSetting (Active int null, isbirthdaymessage int null, BirthdayMessage varchar(1000) null,
    IsWillCallRx int null, WillCallRx varchar(1000) null, ispromotionalmessage int null,
    promotionalmessageschedule datetime null, promotionalmessage varchar(1000) null, IsCustomerReview int null,
    CustomerReview varchar(1000) null, DaysAfterFill varchar(5) null, APIKey varchar(200) null,
    UserName varchar(100) null, Url varchar(200) null);

create table Rx_SentSMS (RecordID int identity(1,1) primary key, PatientID int null, MessageType varchar(5) null,
    CreatedDate datetime null, ErrorText varchar(max) null, RxID int null, PharmacyID varchar(10) null,
    UserID varchar(10) null, NCPDP varchar(20) null, FirstName varchar(50) null, LastName varchar(50) null,
    MobilePhone varchar(20) null, MessageText varchar(max) null, SentExternalID varchar(100) null, IsSent int null);

create table rx_automationreceivedmsg (RecordID int identity(1,1) primary key, RxID varchar(20) null,
    ReceivedMsg varchar(max) null, AckMessage varchar(max) null, CreatedDate datetime null, Version varchar(20) null,
    Msg_ID varchar(50) null, MsgType varchar(50) null, RequestType varchar(50) null);

create table rx_NexiptelQ (RecordID int identity(1,1) primary key, Preference varchar(20) null, Notes varchar(500) null,
    sendRefillRequestToPrescriber varchar(10) null, callBackPhoneNumber varchar(20) null,
    callBackPhoneNumberType varchar(20) null, updatePhoneNumberInPatientProfile varchar(10) null,
    transactionType varchar(50) null, rxNumber varchar(20) null, Request varchar(max) null,
    Response varchar(max) null, CreatedDate datetime null);

create table Rx_NexiptelSetting (RecordID int identity(1,1) primary key, Active int null, apiKey varchar(200) null,
    Url varchar(200) null, ServiceName varchar(50) null, AutoStartTime varchar(10) null,
    ReceivingIP varchar(50) null, ReceivingPortNo int null);

create table NimbleRx_setting (islive int null, SFTPUrl varchar(200) null, SFTPLogin varchar(100) null, SFTPPassword varchar(100) null);

create table ttransactions (RecordID int identity(1,1) primary key, rphid int null, TransID int null, RefID int null,
    [Desc] varchar(200) null, CreatedDate datetime null, CreatedBy varchar(10) null);

create table Rx_VividReceivedMsg (RecordID int identity(1,1) primary key, VividImageFileName varchar(200) null,
    NDC varchar(20) null, Patient varchar(100) null, RxNo varchar(50) null, RxID varchar(20) null,
    ReceivedMsg varchar(max) null, AckMessage varchar(max) null, CreatedDate datetime null, Version varchar(20) null,
    Msg_ID varchar(50) null, MsgType varchar(10) null, RequestType varchar(50) null);

create table Rx_ScriptProReceivedMsg (RecordID int identity(1,1) primary key, RxID varchar(20) null,
    ReceivedMsg varchar(max) null, AckMessage varchar(max) null, CreatedDate datetime null, Version varchar(20) null,
    Msg_ID varchar(50) null, MsgType varchar(50) null, RequestType varchar(50) null);

create table Rx_EmarReceivedMsg (RecordID int identity(1,1) primary key, ReceivedMsg varchar(max) null,
    AckMessage varchar(max) null, CreatedDate datetime null, Version varchar(20) null, Msg_ID varchar(50) null,
    MsgType varchar(50) null);

create table Rx_IVRReceivedMsg (RecordID int identity(1,1) primary key, RxNumber varchar(20) null, Status varchar(10) null,
    ReceivedMsg varchar(max) null, AckMessage varchar(max) null, CreatedDate datetime null);

create table RX_EmailSetting (WCFHost varchar(100) null, WCFPort varchar(10) null, AutoUpdateTimerInMin varchar(10) null);

create table rx_emar (recordID int identity(1,1) primary key, Name varchar(50) null, ElderMarkSentIP varchar(50) null,
    ElderMarkSentPortNo varchar(10) null, ElderMarkAutoStartTime varchar(10) null, ElderMarkRecvIP varchar(50) null,
    ElderMarkRecvPortNo int null, IsEldermarkLive bit null, IsElderMarkConnected bit null, Active bit null);

create table rx_automationsetting (RecordID int identity(1,1) primary key, Active int null, ServiceName varchar(50) null,
    AutoStartTime varchar(10) null, ReceivingIP varchar(50) null, ReceivingPortNo int null);

create table rx_ScriptProsetting (RecordID int identity(1,1) primary key, Active int null, ServiceName varchar(50) null,
    AutoStartTime varchar(10) null, ReceivingIP varchar(50) null, ReceivingPortNo int null);

create table Rx_VividSetting (RecordID int identity(1,1) primary key, Active int null, ServiceName varchar(50) null,
    AutoStartTime varchar(10) null, ReceivingIP varchar(50) null, ReceivingPortNo int null);
GO

-- The prescriptions as the reports read them: each fill with its drug, patient and prescriber.
create view RXv_Process as
select rx.RecordID Recordid, rx.rxsearchid RxsearchID, rx.RxPrintID rxprintid, rx.fill_date, rx.Written_Date,
    rx.refills, rx.RxRefillID, rx.QtyFilled, rx.Days, rx.PatientID, rx.PrescriberID, rx.DrugID, rx.Status status,
    rx.rxstatus, rx.PendingStatus, dr.Drug_Name drug_name, dr.RxControlClass,
    pa.LName + ', ' + pa.FName patientname, pr.Lname + ', ' + pr.Fname prescribername, pr.Lname prlname,
    pr.DEA_Number
from rx_process rx
left join rx_drug dr on dr.RecordID = rx.DrugID
left join RX_Patient pa on pa.RecordID = rx.PatientID
left join RX_Prescriber pr on pr.RecordID = rx.PrescriberID
GO
