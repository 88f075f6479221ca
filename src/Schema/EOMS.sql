-- EOMS 数据库结构 (SQL Server T-SQL, 各批以 GO 分隔): KS2_ExpressEBill 数据访问层用到的表、视图与函数

-- 系统选项
CREATE TABLE Options ([Name] VARCHAR(100) NOT NULL PRIMARY KEY, [Data] NVARCHAR(MAX))
GO
-- 尺码数量列 S1..S10
INSERT INTO Options ([Name], [Data]) VALUES ('MaxSizeCount', '10')
GO

-- 网店卖家与选项
CREATE TABLE KS2_Customer (KSCustomer_ID VARCHAR(50) NOT NULL PRIMARY KEY, SellerNo NVARCHAR(100), PlatformID INT,
    AppKey VARCHAR(200), AppSecret VARCHAR(200), SessionKey VARCHAR(500), RealUserId VARCHAR(100), MarketID VARCHAR(50),
    SendPerson NVARCHAR(50), SendPhone VARCHAR(50), SendMobile VARCHAR(50), SendAddress NVARCHAR(200), SendZip VARCHAR(20))
GO
CREATE TABLE KS2_Options (KSCustomer_ID VARCHAR(50) NOT NULL, [Key] VARCHAR(100) NOT NULL, [Data] NVARCHAR(MAX))
GO
CREATE TABLE KS2_Platform (ID INT NOT NULL PRIMARY KEY, OrderChannelsType VARCHAR(50))
GO
CREATE TABLE KS2_PlatformChannelsType (PlatformID INT NOT NULL, EExpressType INT NOT NULL, OrderChannelsType VARCHAR(50))
GO

-- 物流公司
CREATE TABLE KS2_Logistics (LogisticsID VARCHAR(50) NOT NULL PRIMARY KEY, LogisticsName NVARCHAR(100), CpCode VARCHAR(50),
    JDCpCode VARCHAR(50), ExpressType VARCHAR(50), ProductCode VARCHAR(50), JDExpressType VARCHAR(50), SFExpressType VARCHAR(50),
    JDSFType VARCHAR(50), Phone VARCHAR(50))
GO
CREATE TABLE KS2_LogisticsEExpressAdd (LogisticsID VARCHAR(50) NOT NULL, EExpressType INT NOT NULL, CpCode VARCHAR(50),
    TemplateType INT, UseLocalDeliveryAddress BIT)
GO
CREATE TABLE KS2_LogisticsAdd (LogisticsID VARCHAR(50) NOT NULL, PlatformID INT NOT NULL, PlatformCode VARCHAR(50))
GO
CREATE TABLE KS2_ExpressEBillType (ID INT NOT NULL PRIMARY KEY, EExpressType NVARCHAR(50))
GO
CREATE TABLE KS2_ExpressEBillTemplate (CpCode VARCHAR(50), TemplateID VARCHAR(100), TemplateName NVARCHAR(200), TemplateUrl VARCHAR(500),
    UpdateTime DATETIME, EExpressType INT, TemplateType INT, KSCustomer_ID VARCHAR(50))
GO
CREATE TABLE KS2_ExpressPrintSetting (LogisticsID VARCHAR(50) NOT NULL, EExpressType INT NOT NULL, TemplateType INT,
    SettingJson NVARCHAR(MAX), CustomAreaTemplateID VARCHAR(100))
GO
CREATE TABLE KS2_BaseData (ModuleName VARCHAR(100), Code VARCHAR(100), [Name] NVARCHAR(200))
GO
CREATE TABLE CountryBaseInfo (LogisticsID VARCHAR(50), CountryName NVARCHAR(100), CountryZip VARCHAR(20))
GO

-- 地区
CREATE TABLE KS2_Area (ID BIGINT NOT NULL PRIMARY KEY, [Name] NVARCHAR(100), [Type] INT, ParentID BIGINT, JDID VARCHAR(50))
GO
CREATE TABLE KS2_AreaStreet (ID BIGINT NOT NULL PRIMARY KEY, [Name] NVARCHAR(100), ParentID BIGINT)
GO

-- 零售订单
CREATE TABLE KS2_RetailOrder (RetailOrderID VARCHAR(50) NOT NULL PRIMARY KEY, EOrderID VARCHAR(100), KSCustomer_ID VARCHAR(50),
    PlatformID INT, LogisticsID VARCHAR(50), EExpressType INT, ExpressType VARCHAR(50), ExpressNo VARCHAR(100), LogisticsProductCode VARCHAR(50),
    Warehouse_No VARCHAR(50), Customer_id VARCHAR(50), OAID VARCHAR(200), IsManual BIT, OrderType INT, OperatorStatusID INT,
    MergeRetailOrderID VARCHAR(50), MergedSn VARCHAR(100), OldEOrderID VARCHAR(100), Manual_ID VARCHAR(50), SplitRetailOrderID VARCHAR(50),
    ReceiverName NVARCHAR(100), ReceiverAddress NVARCHAR(300), ReceiverMobile VARCHAR(50), ReceiverPhone VARCHAR(50),
    ReceiverState NVARCHAR(50), ReceiverCity NVARCHAR(50), ReceiverDistrict NVARCHAR(50), ReceiverStreet NVARCHAR(100),
    ReceiverZip VARCHAR(20), ReceiverCountry NVARCHAR(100), BuyerNo NVARCHAR(100), BuyerEmail VARCHAR(100),
    ReceiverMobileEncrypt VARCHAR(500), ReceiverNameEncrypt VARCHAR(500), ReceiverPhoneEncrypt VARCHAR(500), ReceiverAddressEncrypt VARCHAR(1000),
    PaymentTypeID VARCHAR(50), CodPaymentAmount DECIMAL(18, 2), PaymentAmount DECIMAL(18, 2), IsInsurance BIT, IsOnlyDeliveryPostFee BIT,
    IsYinZunDa BIT, Package INT, Heavy DECIMAL(18, 3), VIP VARCHAR(50), PackAge_No VARCHAR(50), RemoteServiceType VARCHAR(50),
    DeliveryToDoor BIT, SellerRemark NVARCHAR(500), BuyerRemark NVARCHAR(500), OnlineArea_ID VARCHAR(50), Entrance VARCHAR(50),
    OutOrderNo VARCHAR(100), OutWaybillOrderCode VARCHAR(100), OutAppId VARCHAR(100))
GO
CREATE TABLE KS2_RetailOrderGoods (RetailOrderID VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), ColorID VARCHAR(20), [Long] VARCHAR(20),
    [Size] VARCHAR(20), BarCode VARCHAR(100), Quantity INT, DiscountPrice DECIMAL(18, 2), WebGoodsName NVARCHAR(200), SkuPropertiesName NVARCHAR(200))
GO
CREATE TABLE KS2_OnlineOrderExtension (EOrderID VARCHAR(100) NOT NULL, EwaybillOrderCode VARCHAR(200))
GO
CREATE TABLE KS2_OnlineExchange (RefundID VARCHAR(100) NOT NULL, OldRetailOrderID VARCHAR(50), BoughtBarcode VARCHAR(100))
GO
CREATE TABLE KS2_PickingOrders (PickingID VARCHAR(50) NOT NULL, RetailOrderID VARCHAR(50) NOT NULL)
GO
CREATE TABLE KS2_DeliveryWarehouseInfo (Warehouse_No VARCHAR(50) NOT NULL, BranchCode VARCHAR(50))
GO

-- 电子面单
CREATE TABLE KS2_ExpressEBill (RetailOrderID VARCHAR(50) NOT NULL, WaybillCode VARCHAR(100), ShortAddress NVARCHAR(200), Feature VARCHAR(50),
    PrintConfig NVARCHAR(MAX), ShippingBranchCode VARCHAR(50), ShippingBranchName NVARCHAR(100), PackageCenterCode VARCHAR(50),
    PackageCenterName NVARCHAR(100), PrintData NVARCHAR(MAX), CpCode VARCHAR(50), KSCustomer_ID VARCHAR(50), InputTime DATETIME,
    ProductCode VARCHAR(50), EWayBillOrderId VARCHAR(100))
GO
CREATE TABLE KS2_ExpressEBillJD (RetailOrderID VARCHAR(50) NOT NULL, WaybillCode VARCHAR(100), SiteId VARCHAR(50), SiteName NVARCHAR(100),
    Road VARCHAR(50), SlideNo VARCHAR(50), SourceSortCenterId VARCHAR(50), SourceSortCenterName NVARCHAR(100), SourceCrossCode VARCHAR(50),
    SourceTabletrolleyCode VARCHAR(50), TargetSortCenterId VARCHAR(50), TargetSortCenterName NVARCHAR(100), TargetTabletrolleyCode VARCHAR(50),
    Aging VARCHAR(50), AgingName NVARCHAR(50), SiteType VARCHAR(50), IsHideName VARCHAR(10), IsHideContractNumbers VARCHAR(10),
    KSCustomer_ID VARCHAR(50), Should_pay VARCHAR(50))
GO
CREATE TABLE KS2_ExpressEBillSubDetail (RetailOrderID VARCHAR(50) NOT NULL, EOrderID VARCHAR(100), Htmldom NVARCHAR(MAX),
    HtmlTemplate NVARCHAR(MAX), InputTime DATETIME)
GO
-- 单据打印日志 (会 INSERT ... SELECT * 自己的行, 不设自增列)
CREATE TABLE DocumentPrintingLog (OrderNO VARCHAR(100) NOT NULL, OrderType INT NOT NULL, KSCustomer_ID VARCHAR(50), CpCode VARCHAR(50),
    ExpressNo VARCHAR(100), EBillType INT, LogisticsId VARCHAR(50), RequestData NVARCHAR(MAX), ResultData NVARCHAR(MAX),
    PrintingData NVARCHAR(MAX), CreationTime DATETIME)
GO

-- 网点与发货地址
CREATE TABLE KS2_WaybillBranch (KSCustomer_ID VARCHAR(50) NOT NULL, CpCode VARCHAR(50) NOT NULL, BranchCode VARCHAR(50) NOT NULL,
    BranchName NVARCHAR(100), Quantity INT, AllocatedQty INT, EExpressType INT, BrandCode VARCHAR(50), ShopID VARCHAR(50),
    AccountID VARCHAR(50), OriginalBranchCode VARCHAR(50))
GO
CREATE TABLE KS2_WaybillAddress (KSCustomer_ID VARCHAR(50) NOT NULL, CpCode VARCHAR(50) NOT NULL, BranchCode VARCHAR(50) NOT NULL,
    WaybillAddressID VARCHAR(50), Provice NVARCHAR(50), City NVARCHAR(50), Area NVARCHAR(50), Town NVARCHAR(50), [Address] NVARCHAR(200))
GO
CREATE TABLE KS2_StockWaybillAddress (StockID VARCHAR(50) NOT NULL, StockType INT NOT NULL, LogisticsID VARCHAR(50), KSCustomer_ID VARCHAR(50),
    CpCode VARCHAR(50), BranchCode VARCHAR(50), WaybillAddressID VARCHAR(50), Provice NVARCHAR(50), City NVARCHAR(50), Area NVARCHAR(50),
    Town NVARCHAR(50), [Address] NVARCHAR(200), EExpressType INT)
GO

-- 店铺、仓库、供应商与权限
CREATE TABLE Customer (Customer_ID VARCHAR(50) NOT NULL PRIMARY KEY, Abbrev NVARCHAR(100), [Address] NVARCHAR(200), Keyman NVARCHAR(50),
    Tel1 VARCHAR(50), Mobile VARCHAR(50), Zipcode VARCHAR(20), Email VARCHAR(100), Warehouse_No VARCHAR(50))
GO
CREATE TABLE CustomerAddress (Customer_ID VARCHAR(50) NOT NULL, AddressID VARCHAR(50) NOT NULL, [Address] NVARCHAR(200),
    Consignee NVARCHAR(50), Mobile VARCHAR(50), PostCode VARCHAR(20))
GO
CREATE TABLE Warehouse (Warehouse_No VARCHAR(50) NOT NULL PRIMARY KEY, Warehouse_Na NVARCHAR(100), [Address] NVARCHAR(200),
    Keyman NVARCHAR(50), Tele VARCHAR(50), Zipcode VARCHAR(20), E_mail VARCHAR(100))
GO
CREATE TABLE Supply (Supply_No VARCHAR(50) NOT NULL PRIMARY KEY, Supply_Abv NVARCHAR(100))
GO
CREATE TABLE SupplyAddress (Supply_No VARCHAR(50) NOT NULL, AddressID VARCHAR(50) NOT NULL, [Address] NVARCHAR(200),
    Consigner NVARCHAR(50), Mobile VARCHAR(50))
GO
CREATE TABLE ChannelOptions (OptionType VARCHAR(50) NOT NULL, [Name] VARCHAR(100) NOT NULL, ChannelID VARCHAR(50) NOT NULL, [Data] NVARCHAR(MAX))
GO
CREATE TABLE RightCust (UserNo VARCHAR(50) NOT NULL, Customer_ID VARCHAR(50) NOT NULL)
GO
CREATE TABLE RightWare (UserNo VARCHAR(50) NOT NULL, Warehouse_No VARCHAR(50) NOT NULL)
GO

-- 货品与库位
CREATE TABLE Goods (Goods_No VARCHAR(50) NOT NULL PRIMARY KEY, Goods_Name NVARCHAR(200), [Year] VARCHAR(20), [Range] VARCHAR(50),
    Season VARCHAR(50), Unit VARCHAR(20), Category VARCHAR(50), Brand VARCHAR(50), Pattern VARCHAR(50), Material VARCHAR(100),
    Authorisation VARCHAR(50), NewOld VARCHAR(20), Sex VARCHAR(20), Size_class VARCHAR(50), Input_Date DATETIME, UnitPrice DECIMAL(18, 2),
    Material1 VARCHAR(100), Material2 VARCHAR(100), Material3 VARCHAR(100), ProducingArea VARCHAR(100), ExecuteStandard VARCHAR(100),
    InsideMaterial VARCHAR(100), FillMaterial VARCHAR(100), Reserve1 VARCHAR(100), Reserve2 VARCHAR(100), Reserve3 VARCHAR(100),
    Reserve4 VARCHAR(100), HelpRemember VARCHAR(100), Manufacturer VARCHAR(100), Supply_No VARCHAR(50), GoodsRemark NVARCHAR(500),
    WholesalePrice DECIMAL(18, 2), DpPrice2 DECIMAL(18, 2), DpPrice3 DECIMAL(18, 2), DpPrice4 DECIMAL(18, 2), DpPrice5 DECIMAL(18, 2),
    DpPrice6 DECIMAL(18, 2), DpPrice7 DECIMAL(18, 2), DpPrice8 DECIMAL(18, 2), DpPrice9 DECIMAL(18, 2), DpPrice10 DECIMAL(18, 2),
    DpPrice11 DECIMAL(18, 2), DpPrice12 DECIMAL(18, 2), TaxRate DECIMAL(18, 4), Property VARCHAR(50), XingZhi VARCHAR(50),
    Definition1 VARCHAR(100), Definition2 VARCHAR(100), Definition3 VARCHAR(100), Definition4 VARCHAR(100), Definition5 VARCHAR(100),
    Definition6 VARCHAR(100), Definition7 VARCHAR(100), Definition8 VARCHAR(100), Category2 VARCHAR(50), GoodsDate DATETIME,
    Designer VARCHAR(50), SafeCategory VARCHAR(50), DpPart VARCHAR(50), SizeTypeID VARCHAR(50))
GO
CREATE TABLE Color (ColorID VARCHAR(20) NOT NULL PRIMARY KEY, Color NVARCHAR(50))
GO
CREATE TABLE GoodsColor (Goods_No VARCHAR(50) NOT NULL, ColorID VARCHAR(20) NOT NULL)
GO
-- 货品的颜色
CREATE VIEW vGoodsColor AS
SELECT A.Goods_No, A.ColorID, B.Color
FROM GoodsColor A
LEFT JOIN Color B ON A.ColorID = B.ColorID
GO
-- 仓库里各 SKU 的库位
CREATE TABLE Location (Warehouse_No VARCHAR(50) NOT NULL, Goods_No VARCHAR(50) NOT NULL, ColorID VARCHAR(20), [Long] VARCHAR(20),
    [Size] VARCHAR(20), Location VARCHAR(50))
GO

-- 拣货 (分拣)、配送与其他出库单据
CREATE TABLE Sorting (SortingID VARCHAR(50) NOT NULL PRIMARY KEY, RetailOrderID VARCHAR(50), Warehouse_No VARCHAR(50), Customer_id VARCHAR(50),
    AddressID VARCHAR(50), ExpressNo VARCHAR(100), LogisticsID VARCHAR(50), PostFee DECIMAL(18, 2), Heavy DECIMAL(18, 3), IsPrintExpress BIT)
GO
CREATE TABLE SortingGoods (SortingID VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), Quantity INT, UnitPrice DECIMAL(18, 2))
GO
CREATE TABLE Delivery (DeliveryID VARCHAR(50) NOT NULL PRIMARY KEY, Warehouse_No VARCHAR(50), ToWarehouse_No VARCHAR(50), Customer_id VARCHAR(50),
    AddressID VARCHAR(50), SortingID VARCHAR(100), ExpressNo VARCHAR(100), LogisticsID VARCHAR(50), PostFee DECIMAL(18, 2),
    Heavy DECIMAL(18, 3), IsPrintExpress BIT)
GO
CREATE TABLE DeliveryGoods (DeliveryID VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), Quantity INT, BalancePrice DECIMAL(18, 2))
GO
CREATE TABLE BoxBill (BoxNo VARCHAR(50) NOT NULL, AccBillType VARCHAR(50), AccBillNo VARCHAR(50))
GO
CREATE TABLE BoxDetail (BoxNo VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), S1 INT, S2 INT, S3 INT, S4 INT, S5 INT,
    S6 INT, S7 INT, S8 INT, S9 INT, S10 INT)
GO
CREATE TABLE PuReturn (PuReturnID VARCHAR(50) NOT NULL PRIMARY KEY, Warehouse_No VARCHAR(50), Supply_No VARCHAR(50), AddressID VARCHAR(50),
    ExpressNo VARCHAR(100), LogisticsID VARCHAR(50), PostFee DECIMAL(18, 2), Heavy DECIMAL(18, 3), IsPrintExpress BIT)
GO
CREATE TABLE PuReturnGoods (PuReturnID VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), Quantity INT, BalancePrice DECIMAL(18, 2))
GO
CREATE TABLE ShopTOut (ShopToutID VARCHAR(50) NOT NULL PRIMARY KEY, ShopApplyoutID VARCHAR(50), ToutShop VARCHAR(50), TinShop VARCHAR(50),
    ExpressNo VARCHAR(100), LogisticsID VARCHAR(50), PostFee DECIMAL(18, 2), Heavy DECIMAL(18, 3), IsPrintExpress BIT)
GO
CREATE TABLE ShopApplyOutGoods (ShopApplyoutID VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), Quantity INT, BalancePrice DECIMAL(18, 2))
GO
CREATE TABLE DealeReturn (DealereturnID VARCHAR(50) NOT NULL PRIMARY KEY, Warehouse_No VARCHAR(50), Customer_id VARCHAR(50),
    ExpressNo VARCHAR(100), LogisticsID VARCHAR(50), PostFee DECIMAL(18, 2), Heavy DECIMAL(18, 3), IsPrintExpress BIT)
GO
CREATE TABLE DealeReturnGoods (DealereturnID VARCHAR(50) NOT NULL, Goods_No VARCHAR(50), Quantity INT, BalancePrice DECIMAL(18, 2))
GO

-- 订单的平台单号; 合并单为被合并各单的平台单号, 以逗号相连
CREATE FUNCTION dbo.GetEOrderIDByRetailOrderID(@RetailOrderID VARCHAR(50))
RETURNS VARCHAR(MAX)
AS
BEGIN
    RETURN ISNULL((SELECT STRING_AGG(A.EOrderID, ',') FROM KS2_RetailOrder A WHERE A.MergeRetailOrderID = @RetailOrderID AND A.RetailOrderID <> @RetailOrderID),
        (SELECT B.EOrderID FROM KS2_RetailOrder B WHERE B.RetailOrderID = @RetailOrderID))
END
GO
-- SKU 在仓库里的库位 (有多个时取最小的)
CREATE FUNCTION dbo.f_GetLocationBySKU(@Warehouse_No VARCHAR(50), @Goods_No VARCHAR(50), @ColorID VARCHAR(20), @Long VARCHAR(20), @Size VARCHAR(20))
RETURNS VARCHAR(50)
AS
BEGIN
    RETURN (SELECT MIN(L.Location) FROM Location L
        WHERE L.Warehouse_No = @Warehouse_No AND L.Goods_No = @Goods_No AND L.ColorID = @ColorID
          AND ISNULL(L.[Long], '') = ISNULL(@Long, '') AND L.[Size] = @Size)
END
GO
