-- Column captions of the embedded entity schemas (sys_I18n, by schema langKey). Users can change them on the grid settings page.
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HangHoa')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'MaHang', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'TenHang_V', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'MaHang2', N'Mã vạch');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'DVT', N'Đơn vị tính');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'NhomHang', N'Nhóm hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'IsVatTu', N'Vật tư');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'IsNVL', N'Nguyên vật liệu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'IsMaVo', N'Mã vỏ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'LoaiHH', N'Loại hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HangHoa', N'ItemImage', N'Hình ảnh');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhachHang')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'MaKH', N'Mã khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'TenKH_V', N'Tên khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'DienThoai', N'Điện thoại');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'DiaChi', N'Địa chỉ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'NhomKH', N'Nhóm khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'MaBG', N'Bảng giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'SinhNhat', N'Sinh nhật');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'IsNV', N'Là nhân viên');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhachHang', N'NgayTao', N'Ngày tạo');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'NhomHang')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhomHang', N'MaNhom', N'Mã nhóm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhomHang', N'TenNhom_V', N'Tên nhóm');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'NhomKh')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhomKh', N'MaNhom', N'Mã nhóm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhomKh', N'TenNhom_V', N'Tên nhóm');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'Kho')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'Kho', N'MaKho', N'Mã kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'Kho', N'TenKho_V', N'Tên kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'Kho', N'KhoMacDinh', N'Kho mặc định');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonBan')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'ID2', N'Số hóa đơn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'MaKH', N'Khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'TenKH', N'Tên khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'MaBG', N'Bảng giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'TrangThaiCT', N'Trạng thái');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'TienCKMaster', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'TongTien', N'Tổng tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'NoCu', N'Nợ cũ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'GhiChu', N'Ghi chú');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonBan_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'MaBienThe', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'MaHang', N'Mã hàng gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'TenHang2', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'MaDVT', N'ĐVT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'SoLuong', N'Số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'GiaBan', N'Đơn giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'TienCK', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'ThanhTien', N'Thành tiền');
END
GO
-- The lines' second discount (a database made before these rows got its block above without them).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonBan_Item' AND I18nCode = N'CK2')
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'CK2', N'CK2 (%)');
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonBan_Item' AND I18nCode = N'TienCK2')
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan_Item', N'TienCK2', N'Tiền CK2');
GO
