-- Purchasing and payables: purchase orders (DonHangMua), purchase invoices (HoaDonMua), the payable
-- ledger (MaKH = supplier) and the payables reports (PhaiTra, PhaiTraChiTiet). Posting is in sys_GhiSo.
IF COL_LENGTH('dbo.S03T_DonDatHangMua_INFO', 'MaKho') IS NULL ALTER TABLE dbo.S03T_DonDatHangMua_INFO ADD MaKho nvarchar(50) NULL;
IF COL_LENGTH('dbo.S03T_DonDatHangMua_INFO', 'ID1Ref') IS NULL ALTER TABLE dbo.S03T_DonDatHangMua_INFO ADD ID1Ref nvarchar(max) NULL;
IF COL_LENGTH('dbo.S03T_DonDatHangMua_INFO', 'TienHang') IS NULL ALTER TABLE dbo.S03T_DonDatHangMua_INFO ADD TienHang decimal(18,2) NULL;
IF COL_LENGTH('dbo.S03T_DonDatHangMua_INFO', 'GhiChu') IS NULL ALTER TABLE dbo.S03T_DonDatHangMua_INFO ADD GhiChu nvarchar(max) NULL;
IF COL_LENGTH('dbo.S03T_DonDatHangMua_INFO', 'MaNVLap') IS NULL ALTER TABLE dbo.S03T_DonDatHangMua_INFO ADD MaNVLap nvarchar(50) NULL;
IF COL_LENGTH('dbo.S03T_DonDatHangMua_INFO', 'MaCNBP') IS NULL ALTER TABLE dbo.S03T_DonDatHangMua_INFO ADD MaCNBP nvarchar(50) NULL;
GO
IF OBJECT_ID(N'dbo.S03T_DonDatHangMua_ITEM', N'U') IS NULL
CREATE TABLE dbo.S03T_DonDatHangMua_ITEM (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    MaHang nvarchar(50) NULL,
    MaBienThe nvarchar(50) NULL,
    TenHang2 nvarchar(255) NULL,
    MaDVT nvarchar(50) NULL,
    MaKho nvarchar(50) NULL,
    SoLuong float NULL,
    DonGia decimal(18,4) NULL,
    TienHang decimal(18,2) NULL,
    CK decimal(18,4) NULL,
    TienCK decimal(18,2) NULL,
    ThanhTien decimal(18,2) NULL,
    RowOrder int NULL
);
GO
IF OBJECT_ID(N'dbo.S03T_HoaDonMua_INFO', N'U') IS NULL
CREATE TABLE dbo.S03T_HoaDonMua_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    NgayLap datetime NULL,
    MaKH nvarchar(50) NULL,
    MaKho nvarchar(50) NULL,
    MaBG nvarchar(50) NULL,
    ID1Ref nvarchar(max) NULL,
    TrangThaiCT nvarchar(50) NULL,
    TienHang decimal(18,2) NULL,
    TongTien decimal(18,2) NULL,
    GhiChu nvarchar(max) NULL,
    MaNVLap nvarchar(50) NULL,
    MaCNBP nvarchar(50) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S03T_HoaDonMua_ITEM', N'U') IS NULL
CREATE TABLE dbo.S03T_HoaDonMua_ITEM (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    MaHang nvarchar(50) NULL,
    MaBienThe nvarchar(50) NULL,
    TenHang2 nvarchar(255) NULL,
    MaDVT nvarchar(50) NULL,
    MaKho nvarchar(50) NULL,
    SoLuong float NULL,
    DonGia decimal(18,4) NULL,
    TienHang decimal(18,2) NULL,
    CK decimal(18,4) NULL,
    TienCK decimal(18,2) NULL,
    ThanhTien decimal(18,2) NULL,
    RowOrder int NULL
);
GO
IF OBJECT_ID(N'dbo.S10T_CongNoCT_PhaiTra', N'U') IS NULL
CREATE TABLE dbo.S10T_CongNoCT_PhaiTra (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    ID2 nvarchar(50) NULL,
    MaKH nvarchar(50) NULL,
    LoaiCT nvarchar(20) NULL,
    NgayLap datetime NULL,
    DienGiai nvarchar(500) NULL,
    HetNo bit NOT NULL DEFAULT 0,
    TongThanhToan decimal(18,2) NULL,
    DaThanhToan decimal(18,2) NULL DEFAULT 0,
    TienConNo decimal(18,2) NULL,
    SoSeri nvarchar(50) NULL,
    SoHoaDon nvarchar(50) NULL,
    NgayHoaDon datetime NULL,
    MaDA nvarchar(50) NULL,
    MaHopDong nvarchar(50) NULL
);
GO
-- Document counters (schema maCongTo).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = N'DHM')
    INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (N'DHM', N'DHM', 0, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = N'HDMH')
    INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (N'HDMH', N'HDMH', 0, 0);
GO
-- Payables by supplier for @TuNgay..@DenNgay: opening balance (documents dated before the range),
-- increases (PhatSinhCo: purchase invoices) and payments (PhatSinhNo) dated in the range, closing balance.
CREATE OR ALTER PROCEDURE dbo.S10S_BC_CongNoPhaiTra_TongHop
    @TuNgay datetime,
    @DenNgay datetime
AS
BEGIN
    SELECT c.MaKH,
           TenKH = MAX(k.TenKH_V),
           DuDauKy = SUM(CASE WHEN c.NgayLap < @TuNgay THEN c.PsCo - c.PsNo ELSE 0 END),
           PhatSinhNo = SUM(CASE WHEN c.NgayLap >= @TuNgay THEN c.PsNo ELSE 0 END),
           PhatSinhCo = SUM(CASE WHEN c.NgayLap >= @TuNgay THEN c.PsCo ELSE 0 END),
           DuCuoiKy = SUM(c.PsCo - c.PsNo)
    FROM (
        SELECT MaKH, NgayLap, PsCo = ISNULL(TongThanhToan, 0), PsNo = ISNULL(DaThanhToan, 0)
        FROM dbo.S10T_CongNoCT_PhaiTra
        WHERE NgayLap < DATEADD(day, 1, @DenNgay)
    ) c
    LEFT JOIN dbo.S00T_KhachHang k ON k.MaKH = c.MaKH
    GROUP BY c.MaKH
    ORDER BY c.MaKH;
END
GO
-- Payable documents of supplier @MaKH for @TuNgay..@DenNgay with a running balance (SoDu), after an
-- opening-balance row. @MaDa and @lang are the detail page's fixed parameters.
CREATE OR ALTER PROCEDURE dbo.S10S_BC_CongNoPhaiTra_ChiTiet
    @TuNgay datetime,
    @DenNgay datetime,
    @MaKH nvarchar(50),
    @MaDa nvarchar(50) = N'',
    @lang nvarchar(10) = N'v'
AS
BEGIN
    DECLARE @DuDauKy decimal(18,2) = 0;
    SELECT @DuDauKy = ISNULL(SUM(ISNULL(TongThanhToan, 0) - ISNULL(DaThanhToan, 0)), 0)
    FROM dbo.S10T_CongNoCT_PhaiTra
    WHERE MaKH = @MaKH AND NgayLap < @TuNgay;

    SELECT NgayLap = @TuNgay, SoCT = N'', ID1 = N'', LoaiCT = N'', DienGiai = N'Số dư đầu kỳ',
           PhatSinhNo = CAST(0 AS decimal(18,2)), PhatSinhCo = CAST(0 AS decimal(18,2)), SoDu = @DuDauKy, STT = CAST(0 AS bigint)
    UNION ALL
    SELECT NgayLap, SoCT = ID2, ID1, LoaiCT, DienGiai,
           PhatSinhNo = ISNULL(DaThanhToan, 0), PhatSinhCo = ISNULL(TongThanhToan, 0),
           SoDu = @DuDauKy + SUM(ISNULL(TongThanhToan, 0) - ISNULL(DaThanhToan, 0)) OVER (ORDER BY NgayLap, ID),
           STT = ROW_NUMBER() OVER (ORDER BY NgayLap, ID)
    FROM dbo.S10T_CongNoCT_PhaiTra
    WHERE MaKH = @MaKH
      AND NgayLap >= @TuNgay
      AND NgayLap < DATEADD(day, 1, @DenNgay)
    ORDER BY STT;
END
GO
-- Column captions (sys_I18n, by schema langKey).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'DonHangMua')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'ID2', N'Số đơn hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'MaKH', N'Nhà cung cấp');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'MaKho', N'Kho nhận');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'ID1Ref', N'Đơn hàng bán');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'TrangThaiCT', N'Trạng thái');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'TongTien', N'Tổng tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua', N'GhiChu', N'Ghi chú');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'DonHangMua_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'MaBienThe', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'MaHang', N'Mã gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'TenHang2', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'MaDVT', N'ĐVT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'SoLuong', N'Số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'DonGia', N'Đơn giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'TienCK', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'DonHangMua_Item', N'ThanhTien', N'Thành tiền');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonMua')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'ID2', N'Số hóa đơn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'NgayLap', N'Ngày lập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'MaKH', N'Nhà cung cấp');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'MaKho', N'Kho nhập');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'MaBG', N'Bảng giá mua');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'ID1Ref', N'Đơn hàng mua');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'TrangThaiCT', N'Trạng thái');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'TongTien', N'Tổng tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua', N'GhiChu', N'Ghi chú');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'HoaDonMua_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'MaBienThe', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'MaHang', N'Mã gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'TenHang2', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'MaDVT', N'ĐVT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'SoLuong', N'Số lượng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'DonGia', N'Đơn giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'TienHang', N'Tiền hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'CK', N'CK (%)');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'TienCK', N'Tiền CK');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'HoaDonMua_Item', N'ThanhTien', N'Thành tiền');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'PhaiTra')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTra', N'MaKH', N'Mã nhà cung cấp');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTra', N'TenKH', N'Tên nhà cung cấp');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTra', N'DuDauKy', N'Dư đầu kỳ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTra', N'PhatSinhNo', N'Đã trả');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTra', N'PhatSinhCo', N'Phát sinh phải trả');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTra', N'DuCuoiKy', N'Dư cuối kỳ');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'PhaiTraChiTiet')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'STT', N'STT');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'NgayLap', N'Ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'SoCT', N'Số chứng từ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'DienGiai', N'Diễn giải');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'PhatSinhNo', N'Đã trả');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'PhatSinhCo', N'Phát sinh phải trả');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiTraChiTiet', N'SoDu', N'Số dư');
END
GO
