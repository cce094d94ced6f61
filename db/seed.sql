-- ZendeVio install seed: the first back-office account (admin / Admin#2026, all rights) and the SysConfig keys the jobs read.
-- Hash = lower-hex SHA-256 of UTF-8 (Salt || lower(trim(password))), as CryptographicHelper.GetSHA256Hash.

INSERT INTO "Member" ("Id", "MarketId", "Username", "Name", "Photo", "Email", "Status", "Memo", "Salt", "Hash",
    "LastLoginDate", "LoginCount", "CreatorId", "CreateDatetime")
VALUES (1, -1, 'admin', '預設管理員', NULL, NULL, 1, NULL, '260215',
    encode(sha256(convert_to('260215' || lower(trim('Admin#2026')), 'UTF8')), 'hex'), NULL, 0, 1, now());

INSERT INTO "MemberAuth" ("MemberId", "AuthId", "CreatorId", "CreateDatetime")
VALUES (1, 1, 1, now());

INSERT INTO "SysConfig" ("Key", "Value", "Modiable", "Memo", "CreatorId", "CreateDatetime") VALUES
('SYSTEM_NAME', 'ZendeVio', true, '系統名稱', 1, now()),
('系統管理者帳號', 'admin', true, '以逗號分隔的帳號', 1, now()),
('開放租賃縣市', '["臺北市","新北市","桃園市","基隆市"]', true, 'JSON 字串陣列', 1, now()),
('國定假日', '1/1;2/16-2/20;2/27;4/3;4/6;5/1;6/19;9/25;9/28;10/9;10/26;12/25/2026', true, 'M/D;M/D-M/D/YYYY，多年以 # 分隔', 1, now()),
('UrlZendeVio', 'http://127.0.0.1:5080/', true, '前台網址，以 / 結尾', 1, now()),
('UrlZendeVioAdmin', 'http://127.0.0.1:5090/', true, '後台網址，以 / 結尾', 1, now()),
('簡訊範本_付款通知', '您的租賃訂單已成立，請於期限內完成付款：{webRoot}order/{orderId}', true, '{webRoot} {orderId}', 1, now()),
('簡訊範本_忘記密碼', '您的驗證碼為 {Captcha}，請於 1 小時內至 {webRoot} 重設密碼。', true, '{webRoot} {Captcha}', 1, now()),
('簡訊範本_即將到期通知', '您有 {DetailCount} 項租賃輔具即將到期，續租或歸還請至 {webRoot}', true, '{webRoot} {DetailCount}', 1, now()),
('簡訊範本_到期通知', '您有 {DetailCount} 項租賃輔具今日到期，續租或歸還請至 {webRoot}', true, '{webRoot} {DetailCount}', 1, now()),
('簡訊範本_即將到期通知_佳醫代客下單', '您有 {DetailCount} 項代客租賃輔具即將到期，請與客服聯繫：{webRoot}', true, '{webRoot} {DetailCount}', 1, now()),
('簡訊範本_到期通知_佳醫代客下單', '您有 {DetailCount} 項代客租賃輔具今日到期，請與客服聯繫：{webRoot}', true, '{webRoot} {DetailCount}', 1, now()),
('簡訊範本_到期通知_小編', '代客下單共 {OrderCount} 筆租賃到期：{List}', true, '{OrderCount} {List}', 1, now()),
('輔具分類編號_輪椅', '-1', true, 'ProductCategory.Id，-1 為未設定', 1, now()),
('輔具分類編號_床墊', '-1', true, 'ProductCategory.Id，-1 為未設定', 1, now()),
('輔具分類編號_電動床', '-1', true, 'ProductCategory.Id，-1 為未設定', 1, now()),
('運費類型編號_居家照顧床', '-1', true, 'FreightType.Id，-1 為未設定', 1, now()),
('代工輔具分類編號_輪椅', '', true, 'OemProductCategory.Id，以逗號分隔', 1, now()),
('輔具產編列印_公司名稱', 'ZendeVio 輔具租賃', true, NULL, 1, now()),
('輔具產編列印_電話', '02-0000-0000', true, NULL, 1, now()),
('對帳報表匯出_公司名稱', 'ZendeVio 輔具租賃', true, NULL, 1, now()),
('對帳報表匯出_公司郵遞區號', '100', true, NULL, 1, now()),
('對帳報表匯出_公司地址', '臺北市中正區範例路1號', true, NULL, 1, now()),
('對帳報表匯出_公司電話', '02-0000-0000', true, NULL, 1, now()),
('官網聯絡我們_地址', '臺北市中正區範例路1號', true, NULL, 1, now()),
('官網聯絡我們_信箱', 'service@zendevio.local', true, NULL, 1, now()),
('官網聯絡我們_電話', '02-0000-0000', true, NULL, 1, now()),
('官網聯絡我們_傳真', '02-0000-0001', true, NULL, 1, now()),
('官網_Copyright', 'Copyright©ZendeVio', true, NULL, 1, now()),
('官網_HeadTitle', 'ZendeVio輔具租賃', true, NULL, 1, now()),
('合約書_直客_出租人', 'ZendeVio輔具租賃', true, NULL, 1, now()),
('合約書_門市_供貨廠商', 'ZendeVio輔具租賃', true, NULL, 1, now()),
('出貨單標題_租賃', 'ZendeVio輔具租賃出貨單', true, NULL, 1, now()),
('回收單標題_租賃', 'ZendeVio輔具租賃回收單', true, NULL, 1, now()),
('佳醫代客下單帳號', '0900000000', true, '代客下單的前台帳號 (User.Username)', 1, now());

SELECT setval(pg_get_serial_sequence('"Member"', 'Id'), (SELECT max("Id") FROM "Member"));
