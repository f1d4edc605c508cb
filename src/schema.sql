-- Kingshop 后台数据库（SQLite），新库创建时执行

-- 平台接口地址
CREATE TABLE KS2_Platform (PlatformID INTEGER PRIMARY KEY, ApiUrl TEXT);

-- 店铺：平台接口参数、发件人
CREATE TABLE KS2_Customer (KSCustomer_ID TEXT PRIMARY KEY, PlatformID INTEGER, AppKey TEXT, AppSecret TEXT, SellerNo TEXT,
    SendPerson TEXT, SendPhone TEXT, SendMobile TEXT, AccessThridPartType INTEGER);

-- 店铺设置（如 KS2_ISOpenAiKuCunExpressEBill、IsUseAloneSFConfig、ExpressType、CodBank）
CREATE TABLE KS2_CustomerSetting (KSCustomer_ID TEXT, SettingName TEXT, SettingValue TEXT, PRIMARY KEY (KSCustomer_ID, SettingName));

-- 平台订单状态对照：爱库存 1 活跃 -> 1 未付款，8 已付款、2 待发货 -> 2 待发货，5 已揽件 -> 3 已发货，-1 取消 -> 4 已取消
CREATE TABLE KS2_OrderStatus (PlatformID INTEGER, PlatformStatus TEXT, OrderStatusID INTEGER);
INSERT INTO KS2_OrderStatus VALUES (30, '1', 1), (30, '8', 2), (30, '2', 2), (30, '5', 3), (30, '-1', 4);

-- 库存
CREATE TABLE KS2_Stock (Barcode TEXT PRIMARY KEY, Quantity INTEGER);

CREATE TABLE KS2_OnlineGoods (KSCustomer_ID TEXT, WebBarcodeNum TEXT, WebGoodsNum TEXT, BarCode TEXT, WebGoods_No TEXT, WebGoods_Name TEXT,
    Heavy REAL, GoodsStatus TEXT, CanAutoOnSale INTEGER, WebQuantity INTEGER, LastSyncQuantity INTEGER, Price REAL, Properties TEXT,
    PRIMARY KEY (KSCustomer_ID, WebBarcodeNum));

CREATE TABLE KS2_OnlineGoodsRelate (KSCustomer_ID TEXT, WebBarcodeNum TEXT, WebGoodsNum TEXT, SkuOuterID TEXT, WebGoods_No TEXT, WebGoods_Name TEXT,
    Heavy REAL, GoodsStatus TEXT, CanAutoOnSale INTEGER, WebQuantity INTEGER, Price REAL, SkuProperties TEXT);

CREATE TABLE KS2_StockLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, KSCustomer_ID TEXT, Barcode TEXT, WebGoods_No TEXT, WebGoods_Name TEXT,
    OnlineQuantity INTEGER, UpdateQuantity INTEGER, IsSuccess INTEGER, FailMessage TEXT, SyncType TEXT, LastUpdateTime TEXT);

-- 零售订单，OperatorStatus 5 为已发货
CREATE TABLE KS2_RetailOrder (RetailOrderID INTEGER PRIMARY KEY AUTOINCREMENT, KSCustomer_ID TEXT, PlatformID INTEGER, EOrderID TEXT,
    OrderStatusID INTEGER, OperatorStatus INTEGER DEFAULT 0, RetailOrderDate TEXT, PayTime TEXT, PaymentAmount REAL, BuyerNo TEXT, OAID TEXT, ActivityID TEXT,
    ReceiverName TEXT, ReceiverState TEXT, ReceiverCity TEXT, ReceiverDistrict TEXT, ReceiverStreet TEXT, ReceiverAddress TEXT, ReceiverMobile TEXT, ReceiverPhone TEXT,
    ReceiverNameEncrypt TEXT, ReceiverNameStringIndex TEXT, ReceiverAddressEncrypt TEXT, ReceiverAddressStringIndex TEXT,
    ReceiverMobileEncrypt TEXT, ReceiverMobileStringIndex TEXT, ReceiverPhoneEncrypt TEXT, ReceiverPhoneStringIndex TEXT,
    BuyerRemark TEXT, LogisticsID TEXT, LogisticsProductCode TEXT, Warehouse_No TEXT, Customer_id TEXT, PaymentTypeID INTEGER, IsInsurance INTEGER,
    IsManual INTEGER, OrderType INTEGER, OrderChannelsType TEXT, Manual_ID TEXT, OldEOrderID TEXT, MergedEOrderID TEXT);

-- IsNotDelivery 1：本次不发货的明细
CREATE TABLE KS2_RetailOrderGoods (ID INTEGER PRIMARY KEY AUTOINCREMENT, RetailOrderID INTEGER, EOrderGoodsID TEXT, SkuID TEXT, BarCode TEXT,
    Kuanhao TEXT, WebGoodsName TEXT, BrandID TEXT, BrandName TEXT, Quantity INTEGER, DiscountPrice REAL, Discount REAL, TotalFee REAL,
    IsNotDelivery INTEGER DEFAULT 0);

CREATE TABLE KS2_OrderStatusUploadLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, EOrderID TEXT, IsSuccess INTEGER, JsonData TEXT, ErrorMessage TEXT, CreateTime TEXT);

-- 物流公司及电子面单设置；各平台的物流公司编码
CREATE TABLE KS2_Logistics (LogisticsID TEXT PRIMARY KEY, LogisticsName TEXT, CpCode TEXT, TemplateUrl TEXT, KSCustTemplateUrl TEXT,
    BranchCode TEXT, ProductCode TEXT);
CREATE TABLE KS2_LogisticsPlatform (LogisticsID TEXT, PlatformID INTEGER, PlatformCode TEXT);

-- 电子面单，IsCancel 1 为已取消
CREATE TABLE KS2_ExpressEBill (ID INTEGER PRIMARY KEY AUTOINCREMENT, RetailOrderID INTEGER, ExpressNo TEXT, Source TEXT, PrintData TEXT,
    KSCustomer_ID TEXT, CpCode TEXT, ProductType TEXT, IsCancel INTEGER DEFAULT 0, CreateTime TEXT);

-- 电子面单签约网点及发件地址
CREATE TABLE KS2_WaybillBranch (KSCustomer_ID TEXT, CpCode TEXT, BranchCode TEXT, BranchName TEXT, Quantity INTEGER, AllocatedQty INTEGER,
    EExpressType INTEGER, BrandCode TEXT);
CREATE TABLE KS2_WaybillAddress (KSCustomer_ID TEXT, CpCode TEXT, BranchCode TEXT, Provice TEXT, City TEXT, Area TEXT, Town TEXT, Address TEXT);

CREATE TABLE KS2_Area (AreaName TEXT);

CREATE TABLE KS2_Log (ID INTEGER PRIMARY KEY AUTOINCREMENT, Title TEXT, Content TEXT, CreateTime TEXT);

CREATE TABLE KS2_ApiCallLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, SellerNo TEXT, Platform TEXT, Method TEXT, CallTime TEXT);
