-- Sales orders (DonHangBan) and stock slips (NhapKho goods receipt, XuatKho goods issue): the columns their
-- schemas read, the slip tables, document counters and captions. Receipts and issues share one slip table;
-- LoaiCT tells them apart (PNK receipt, PXK issue), and sys_GhiSo posts them to S10T_SoHangHoa.
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'TenKH') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD TenKH nvarchar(255) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'MaKho') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD MaKho nvarchar(50) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'MaBG') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD MaBG nvarchar(50) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'TienHang') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD TienHang decimal(18,2) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'TienCoc') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD TienCoc decimal(18,2) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'GhiChu') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD GhiChu nvarchar(max) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'MaNVLap') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD MaNVLap nvarchar(50) NULL;
IF COL_LENGTH('dbo.S04T_DonDatHangBan_INFO', 'MaCNBP') IS NULL ALTER TABLE dbo.S04T_DonDatHangBan_INFO ADD MaCNBP nvarchar(50) NULL;
GO
IF OBJECT_ID(N'dbo.S01T_PhieuNXCKho_INFO', N'U') IS NULL
CREATE TABLE dbo.S01T_PhieuNXCKho_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    LoaiCT nvarchar(20) NULL,
    NgayLap datetime NULL,
    NgayHT datetime NULL DEFAULT GETDATE(),
    KhoNhap nvarchar(50) NULL,
    KhoXuat nvarchar(50) NULL,
    MaKH nvarchar(50) NULL,
    NguoiLienHe nvarchar(255) NULL,
    MaBG nvarchar(50) NULL,
    MaTien nvarchar(20) NULL,
    TyGia decimal(18,4) NULL,
    MaDA nvarchar(50) NULL,
    MaHopDong nvarchar(50) NULL,
    LoaiNX int NULL,
    ID1Ref nvarchar(max) NULL,
    ID2Ref nvarchar(max) NULL,
    GhiChu nvarchar(max) NULL,
    TongTien decimal(18,2) NULL,
    MaNVLap nvarchar(50) NULL,
    MaCNBP nvarchar(50) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S01T_PhieuNXCKho_ITEM', N'U') IS NULL
CREATE TABLE dbo.S01T_PhieuNXCKho_ITEM (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    MaHang nvarchar(50) NULL,
    MaBienThe nvarchar(50) NULL,
    TenHang2 nvarchar(255) NULL,
    MaDVT nvarchar(50) NULL,
    MaKho nvarchar(50) NULL,
    SoLuong float NULL,
    GiaVon decimal(18,4) NULL,
    ThanhTien decimal(18,2) NULL,
    STTien decimal(18,2) NULL,
    LoaiNX int NULL,
    GhiChu nvarchar(500) NULL,
    Huy bit NULL DEFAULT 0,
    RowOrder int NULL
);
GO
-- Document counters (schema maCongTo).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = N'DHB')
    INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (N'DHB', N'DHB', 0, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = N'PNK')
    INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (N'PNK', N'PNK', 0, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = N'PXK')
    INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (N'PXK', N'PXK', 0, 0);
GO
-- Column captions (sys_I18n, by schema langKey).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'DonHangBan')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'ID2', N'Số đơn hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'MaKH', N'Khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'TenKH', N'Tên khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'TenHD', N'Nội dung đơn hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'MaBG', N'Bảng giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'TrangThaiCT', N'Trạng thái');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'TongTien', N'Tổng tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'TienCoc', N'Tiền cọc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan', N'GhiChu', N'Ghi chú');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'DonHangBan_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'MaBienThe', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'MaHang', N'Mã hàng gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'TenHang2', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'MaDVT', N'ĐVT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'SoLuong', N'Số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'DonGia', N'Đơn giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'TienCK', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangBan_Item', N'ThanhTien', N'Thành tiền');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'NhapKho')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho', N'ID2', N'Số phiếu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho', N'KhoNhap', N'Kho nhập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho', N'MaKH', N'Đối tượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho', N'GhiChu', N'Ghi chú');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho', N'TongTien', N'Tổng tiền');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'XuatKho')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'ID2', N'Số phiếu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'KhoXuat', N'Kho xuất');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'MaKH', N'Đối tượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'GhiChu', N'Ghi chú');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'NguoiLienHe', N'Người liên hệ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho', N'TongTien', N'Tổng tiền');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'NhapKho_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'MaBienThe', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'MaHang', N'Mã hàng gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'TenHang2', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'MaDVT', N'ĐVT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'SoLuong', N'Số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'GiaVon', N'Giá vốn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'ThanhTien', N'Thành tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'NhapKho_Item', N'GhiChu', N'Ghi chú');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'XuatKho_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'MaBienThe', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'MaHang', N'Mã hàng gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'TenHang2', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'MaDVT', N'ĐVT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'SoLuong', N'Số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'GiaVon', N'Giá vốn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'ThanhTien', N'Thành tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'XuatKho_Item', N'GhiChu', N'Ghi chú');
END
GO
