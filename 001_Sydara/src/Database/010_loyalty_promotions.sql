-- Loyalty cards and promotions: captions of the km schemas (TheVip, LoaiTheVip, KhaiBaoMucChietKhau,
-- KhuyenMaiHoaDon/MaHang/TangHang) and of the sales invoice's card column; the VIP redemption setting.
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'TheVip')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'MaThe', N'Mã thẻ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'MaThe2', N'Mã thẻ phụ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'TenThe_V', N'Tên thẻ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'LoaiThe', N'Loại thẻ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'TenKH', N'Khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'DienThoai', N'Điện thoại');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'DiaChi', N'Địa chỉ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'SinhNhat', N'Sinh nhật');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'NgayPhatHanh', N'Ngày phát hành');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'NgayHetHan', N'Ngày hết hạn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'SoDiemMacDinh', N'Điểm ban đầu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'DiemTichLuy', N'Điểm tích lũy');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'MucChietKhau', N'Mức chiết khấu (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'HeSoQuyDoiDiem', N'Hệ số quy đổi điểm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'HeSoQuyDoiDiem_SoDiem', N'Số điểm theo hệ số');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'HeSoQuyDoiTien', N'Giá trị một điểm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'DiemQuyDoiMD', N'Số điểm đổi mặc định');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'SuDung', N'Đang dùng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'GhiChu', N'Ghi chú');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'TheVip', N'NgayTao', N'Ngày tạo');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'LoaiTheVip')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'LoaiTheVip', N'MaLoaiThe', N'Mã loại thẻ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'LoaiTheVip', N'TenLoaiThe_V', N'Tên loại thẻ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'LoaiTheVip', N'DiemQuyDoiMD', N'Số điểm đổi mặc định');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'LoaiTheVip', N'HeSoQuyDoiTien', N'Giá trị một điểm');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhaiBaoMucChietKhau')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhaiBaoMucChietKhau', N'MaCK', N'Mã mức');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhaiBaoMucChietKhau', N'MaLoaiThe', N'Loại thẻ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhaiBaoMucChietKhau', N'TuGiaTri', N'Từ điểm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhaiBaoMucChietKhau', N'DenGiaTri', N'Đến dưới điểm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhaiBaoMucChietKhau', N'ChietKhau', N'Chiết khấu (%)');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiHoaDon')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon', N'ID2', N'Số chương trình');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon', N'TenKM_V', N'Tên chương trình');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon', N'TuNgay', N'Từ ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon', N'DenNgay', N'Đến ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon', N'MaKH', N'Chỉ cho khách hàng');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiMaHang')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang', N'ID2', N'Số chương trình');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang', N'TenKM_V', N'Tên chương trình');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang', N'TuNgay', N'Từ ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang', N'DenNgay', N'Đến ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang', N'MaKH', N'Chỉ cho khách hàng');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiTangHang')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang', N'ID2', N'Số chương trình');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang', N'TenKM_V', N'Tên chương trình');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang', N'TuNgay', N'Từ ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang', N'DenNgay', N'Đến ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang', N'MaKH', N'Chỉ cho khách hàng');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiHoaDon_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon_Item', N'TuGiaTri', N'Tiền hàng từ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon_Item', N'DenGiaTri', N'Tiền hàng đến (0: không giới hạn)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon_Item', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon_Item', N'TienCK', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiHoaDon_Item', N'STCK', N'CK bằng tiền');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiMaHang_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'MaHang', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'MaDVT', N'Đơn vị tính');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'UpdateGia', N'Áp giá bán');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'GiaBan', N'Giá bán');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'UpdateCK', N'Áp chiết khấu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'TienCK', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'ApDungPhanDoan', N'Theo số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'TuGiaTri', N'Số lượng từ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiMaHang_Item', N'DenGiaTri', N'Số lượng đến (0: không giới hạn)');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'KhuyenMaiTangHang_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'NhomKM', N'Nhóm');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'KMai', N'Hàng tặng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'MaHang', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'TenHang', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'MaDVT', N'Đơn vị tính');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'KhuyenMaiTangHang_Item', N'SoLuong', N'Số lượng');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonBan' AND I18nCode = N'MaTheVip')
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonBan', N'MaTheVip', N'Thẻ VIP');
GO
-- DiemQuyDoi (default points to redeem, DoiDiemDialog; 200 when absent) is no on/off option, and
-- /settings/system-options shows every S00T_HeThong row as a switch that writes '1'/'0'. The row the
-- seed once wrote is taken out again while it still holds the seeded value.
DELETE FROM dbo.S00T_HeThong WHERE MaTS = N'DiemQuyDoi' AND GiaTri = N'1000' AND TenTS = N'Giá trị quy đổi một điểm thẻ VIP';
GO
