-- The central database of the central-services stand-in (catalog "Central" on stubs/SqlServer):
-- the tables the program's central queries name (shared/schema-notes.md, part 2), the web-service
-- users, and the list of Lexi tables that the master drug data sync copies.

-- Users of the SOAP services: HLSWebService's (no account) and the vendor's (SurescriptsWebService).
create table WebServiceUser (UserName varchar(100) not null, Password varchar(100) not null, AccountNumber varchar(50) null);

create table MasterDrugDB (DrugId int identity(1,1) primary key, DrugNDCID varchar(20) null, Lexi_Drug_ID varchar(20) null,
    Lexi_Genproduct_ID varchar(20) null, DrugName varchar(200) null, DrugClass varchar(10) null, DrugDosageForm varchar(50) null,
    DrugPackageSize float null, DrugStrength varchar(50) null, DrugManufacturer varchar(100) null, DrugRoute varchar(50) null,
    ImagePath varchar(260) null, DrugImage varchar(260) null, MonoGraphImage varchar(260) null, MonographSpanish varchar(max) null,
    DrugImprint varchar(50) null, BackID varchar(50) null, DrugColour varchar(50) null, DrugFColour varchar(50) null,
    DrugBColour varchar(50) null, DrugShape varchar(50) null, DrugEducation varchar(max) null, DrugInteraction varchar(max) null,
    DrugAwp_Price float null, AWPUpdatedDate datetime null, DrugMcd_Price float null, DrugDirect_Price float null,
    WholeSaleUpdatedDate datetime null, GenericStatus varchar(10) null, GenericCode varchar(20) null,
    TherapeuticClass varchar(100) null, RxIndicator varchar(10) null, SideEffect varchar(max) null,
    CreatedDate datetime null, RecordStatus int null, LastModified datetime null);

create table MasterDrugDB_SecondaryTables (TableName varchar(100) not null, QueryData varchar(max) not null);

create table Lexi_CORE_GENDRUG_INGREDIENT (DRUG_ID varchar(20) null, INGREDIENT_DRUG_ID varchar(20) null,
    CREATE_DATE datetime null, UPDATE_DATE datetime null);

create table LEXI_ALLERGY_CLASS (ALLERGY_CLASS_ID varchar(20) null, update_date datetime null);
create table LEXI_ALLERGY_CLASS_MAP (ALLERGY_CLASS_ID varchar(20) null, update_date datetime null);
create table LEXI_ALLERGY_CLASS_GENDRUG (ALLERGY_CLASS_ID varchar(20) null, DRUG_ID varchar(20) null, update_date datetime null);
create table LEXI_DRUGINT_INTERACTION (DRUG_INTERACTION_ID varchar(20) null, update_date datetime null);
create table LEXI_DRUGINT_INTERACTION_GENDRUG (DRUG_ID_1 varchar(20) null, DRUG_ID_2 varchar(20) null, DRUG_INTERACTION_ID varchar(20) null, update_date datetime null);
create table LEXI_DRUGINT_SEVERITY (INT_SEVERITY_ID varchar(20) null, update_date datetime null);
create table LEXI_DUP_THERAPY_CLASS (DTCLASS_ID varchar(20) null, update_date datetime null);
create table LEXI_DUP_THERAPY_CLASS_GENDRUG (DTCLASS_ID varchar(20) null, DRUG_ID varchar(20) null, update_date datetime null);
create table LEXI_REF_WARNING_LABEL (WARNING_LABEL_ID varchar(20) null, update_date datetime null);
create table LEXI_REF_WARNING_LABEL_GENPRODUCT (WARNING_LABEL_ID varchar(20) null, GENPRODUCT_ID varchar(20) null, update_date datetime null);

create table ODB_DrugPrice (NDC varchar(20) null, AWP varchar(20) null, UpdatedDate datetime null);
create table ODB_PriceUpdate_Pharmacy (NCPDP varchar(20) null, LastUpdateDate datetime null, LastUpdatedNoOfDrug int null);

create table Medispan_FullPrice (RecordID int identity(1,1) primary key, NDC varchar(20) null, Class varchar(10) null,
    Status varchar(1) null, Mfg varchar(100) null, GenericStatus varchar(10) null, Indicator varchar(1) null,
    Drug varchar(200) null, DosageForm varchar(50) null, Strength varchar(50) null, Strenghth_UOM varchar(20) null,
    UOM varchar(20) null, PkgSize varchar(20) null, Pkg_Qty varchar(20) null, last_change_date datetime null,
    AWP_A varchar(20) null, AWP_W varchar(20) null, AWP_H varchar(20) null, AWP_U varchar(20) null, AWP_D varchar(20) null);

create table Medispan_IncrementalPrice (RecordID int identity(1,1) primary key, NDC varchar(20) null, Class varchar(10) null,
    Status varchar(1) null, Mfg varchar(100) null, GenericStatus varchar(10) null, Indicator varchar(1) null,
    Drug varchar(200) null, DosageForm varchar(50) null, Strength varchar(50) null, Strenghth_UOM varchar(20) null,
    UOM varchar(20) null, PkgSize varchar(20) null, Pkg_Qty varchar(20) null, last_change_date datetime null,
    AWP_A varchar(20) null, AWP_W varchar(20) null, AWP_H varchar(20) null, AWP_U varchar(20) null, AWP_D varchar(20) null);

create table MedispanPriceUpdate (RecordID int identity(1,1) primary key, ExecutedBy varchar(200) null, TotalData int null,
    Remark varchar(500) null, ExecutedDate datetime null);

create table LandaLorDBQueries (Recordid int identity(1,1) primary key, Query varchar(max) null);
create table LandaLorDBExecuted (RecordID int identity(1,1) primary key, QueryID int null, NCPDP varchar(20) null,
    isexecuted int null, Active int null, executeddate datetime null);

create table sup_vendordrugpricedetail (Recordid int identity(1,1) primary key, customeraccountnumber varchar(50) null,
    VendorAccNo varchar(50) null, VendorItemNumber varchar(50) null, NDC varchar(20) null, UPC varchar(20) null,
    DrugName varchar(200) null, Pack varchar(20) null, Size varchar(20) null, ItemType varchar(1) null,
    UnitOfMeasure varchar(20) null, AcqCost varchar(20) null, AWP varchar(20) null, Manufacture varchar(100) null,
    IsSentToClient int null, CreatedDate datetime null);

insert into WebServiceUser (UserName, Password, AccountNumber) values ('hlsuser', 'hlspassword', null);
insert into WebServiceUser (UserName, Password, AccountNumber) values ('vendorlogin', 'vendorpassword', 'V2002');

insert into MasterDrugDB_SecondaryTables (TableName, QueryData) values
  ('LEXI_ALLERGY_CLASS', 'select * from LEXI_ALLERGY_CLASS'),
  ('LEXI_ALLERGY_CLASS_MAP', 'select * from LEXI_ALLERGY_CLASS_MAP'),
  ('LEXI_ALLERGY_CLASS_GENDRUG', 'select * from LEXI_ALLERGY_CLASS_GENDRUG'),
  ('LEXI_DRUGINT_INTERACTION', 'select * from LEXI_DRUGINT_INTERACTION'),
  ('LEXI_DRUGINT_INTERACTION_GENDRUG', 'select * from LEXI_DRUGINT_INTERACTION_GENDRUG'),
  ('LEXI_DRUGINT_SEVERITY', 'select * from LEXI_DRUGINT_SEVERITY'),
  ('LEXI_DUP_THERAPY_CLASS', 'select * from LEXI_DUP_THERAPY_CLASS'),
  ('LEXI_DUP_THERAPY_CLASS_GENDRUG', 'select * from LEXI_DUP_THERAPY_CLASS_GENDRUG'),
  ('LEXI_REF_WARNING_LABEL', 'select * from LEXI_REF_WARNING_LABEL'),
  ('LEXI_REF_WARNING_LABEL_GENPRODUCT', 'select * from LEXI_REF_WARNING_LABEL_GENPRODUCT');
