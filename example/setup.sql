-- 示例店铺 S1（爱库存，平台 30），接口地址指向本机的爱库存替身
INSERT INTO KS2_Platform (PlatformID, ApiUrl) VALUES (30, 'http://127.0.0.1:5080');
INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, AppKey, AppSecret, SellerNo, SendPerson, SendPhone, SendMobile, AccessThridPartType)
    VALUES ('S1', 30, 'ak-demo', 'demo-secret', 'seller-s1', '张三', '0571-88886666', '13800000000', 0);
INSERT INTO KS2_CustomerSetting (KSCustomer_ID, SettingName, SettingValue) VALUES ('S1', 'KS2_ISOpenAiKuCunExpressEBill', '1');
INSERT INTO KS2_Stock (Barcode, Quantity) VALUES ('B1001', 20), ('B1002', 8), ('B1003', 0);
INSERT INTO KS2_Logistics (LogisticsID, LogisticsName, CpCode, TemplateUrl, KSCustTemplateUrl, BranchCode, ProductCode)
    VALUES ('ZTO', '中通快递', 'ZTO', 'zto-standard', 'zto-custom', '', ''), ('YTO', '圆通速递', 'YTO', '', '', '', '');
INSERT INTO KS2_LogisticsPlatform (LogisticsID, PlatformID, PlatformCode) VALUES ('ZTO', 30, 'ZTO'), ('YTO', 30, 'YTO');
