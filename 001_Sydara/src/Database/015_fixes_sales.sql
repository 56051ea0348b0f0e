-- Gift programme lines (KhuyenMaiTangHang): the product picker fills TenHang2, as on every other
-- document line, so the programme line keeps its item name there.
IF COL_LENGTH('dbo.S07T_ChuongTrinhKM_ITEM', 'TenHang2') IS NULL
    ALTER TABLE dbo.S07T_ChuongTrinhKM_ITEM ADD TenHang2 nvarchar(255) NULL;
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiTangHang_Item' AND I18nCode = N'TenHang2')
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'TenHang2', N'Tên hàng');
GO
