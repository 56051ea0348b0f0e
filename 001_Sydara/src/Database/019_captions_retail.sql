-- Captions of the retail invoice (HoaDonLe.json, langKey HoaDonLe): its list and form headers; the lines use HoaDonBan_Item.
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonLe')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'ID2', N'Số hóa đơn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'MaKH', N'Khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'TenKH', N'Tên khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'DienThoai', N'Điện thoại');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'DiaChi', N'Địa chỉ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'MaBG', N'Bảng giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'TrangThaiCT', N'Trạng thái');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'TienCKMaster', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'TongTien', N'Tổng tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'GhiChu', N'Ghi chú');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonLe', N'MaTheVip', N'Thẻ VIP');
END
GO
