-- Receipts (ThuChungTu: against sales invoices; ThuKhachHang: customer deposits) and the receivable reports
-- (PhaiThu per customer, PhaiThuChiTiet per document). Receipts share dbo.S05T_ThuChiTien (LoaiCT TCN / TTH).
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'LoaiCT') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD LoaiCT nvarchar(20) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'LyDo') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD LyDo nvarchar(500) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'NguoiNop') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD NguoiNop nvarchar(255) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'DiaChi') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD DiaChi nvarchar(500) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'DienThoai') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD DienThoai nvarchar(50) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'ID1Ref') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD ID1Ref nvarchar(50) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'ID2Ref') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD ID2Ref nvarchar(50) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'LaThuCoc') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD LaThuCoc bit NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'NVKD') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD NVKD nvarchar(50) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'MaNVLap') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD MaNVLap nvarchar(50) NULL;
GO
IF COL_LENGTH('dbo.S05T_ThuChiTien', 'MaCNBP') IS NULL ALTER TABLE dbo.S05T_ThuChiTien ADD MaCNBP nvarchar(50) NULL;
GO
IF OBJECT_ID(N'dbo.S05T_ThuChiTien_ITEM', N'U') IS NULL
CREATE TABLE dbo.S05T_ThuChiTien_ITEM (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    MaKH nvarchar(50) NULL,
    MaHD nvarchar(50) NULL,
    LoaiCT nvarchar(20) NULL,
    SoHoaDon nvarchar(50) NULL,
    NgayHoaDon datetime NULL,
    TienHD decimal(18,2) NULL,
    TienCL decimal(18,2) NULL,
    TienTT decimal(18,2) NULL,
    TongTien decimal(18,2) NULL,
    LaThuCoc bit NULL,
    GhiChu nvarchar(500) NULL
);
GO
-- Receivables per customer for @TuNgay..@DenNgay: opening balance, debits (documents), credits (receipts), closing balance.
CREATE OR ALTER PROCEDURE dbo.S10S_BC_CongNoPhaiThu_TongHop
    @TuNgay datetime,
    @DenNgay datetime
AS
BEGIN
    SELECT c.MaKH,
           TenKH = MAX(k.TenKH_V),
           DuDauKy = SUM(CASE WHEN c.NgayLap < @TuNgay THEN c.PsNo - c.PsCo ELSE 0 END),
           PhatSinhNo = SUM(CASE WHEN c.NgayLap >= @TuNgay THEN c.PsNo ELSE 0 END),
           PhatSinhCo = SUM(CASE WHEN c.NgayLap >= @TuNgay THEN c.PsCo ELSE 0 END),
           DuCuoiKy = SUM(c.PsNo - c.PsCo)
    FROM (
        SELECT MaKH, NgayLap,
               PsNo = CASE WHEN LoaiCT IN (N'TCN', N'TTH') THEN 0 ELSE ISNULL(TongThanhToan, 0) END,
               PsCo = CASE WHEN LoaiCT IN (N'TCN', N'TTH') THEN ISNULL(DaThanhToan, 0) ELSE 0 END
        FROM dbo.S10T_CongNoCT_PhaiThu
        WHERE NgayLap < DATEADD(day, 1, @DenNgay)
    ) c
    LEFT JOIN dbo.S00T_KhachHang k ON k.MaKH = c.MaKH
    GROUP BY c.MaKH
    ORDER BY c.MaKH;
END
GO
-- Receivable documents of customer @MaKH for @TuNgay..@DenNgay with a running balance, after an opening-balance row.
CREATE OR ALTER PROCEDURE dbo.S10S_BC_CongNoPhaiThu_ChiTiet
    @TuNgay datetime,
    @DenNgay datetime,
    @MaKH nvarchar(50),
    @lang nvarchar(10) = N'v'
AS
BEGIN
    DECLARE @DuDauKy decimal(18,2) = 0;
    SELECT @DuDauKy = ISNULL(SUM(CASE WHEN LoaiCT IN (N'TCN', N'TTH') THEN -ISNULL(DaThanhToan, 0) ELSE ISNULL(TongThanhToan, 0) END), 0)
    FROM dbo.S10T_CongNoCT_PhaiThu
    WHERE MaKH = @MaKH AND NgayLap < @TuNgay;

    SELECT NgayLap = @TuNgay, SoCT = N'', ID1 = N'', LoaiCT = N'', DienGiai = N'Số dư đầu kỳ',
           PhatSinhNo = CAST(0 AS decimal(18,2)), PhatSinhCo = CAST(0 AS decimal(18,2)), SoDu = @DuDauKy, STT = CAST(0 AS bigint)
    UNION ALL
    SELECT d.NgayLap, d.SoCT, d.ID1, d.LoaiCT, d.DienGiai, d.PsNo, d.PsCo,
           SoDu = @DuDauKy + SUM(d.PsNo - d.PsCo) OVER (ORDER BY d.NgayLap, d.ID),
           STT = ROW_NUMBER() OVER (ORDER BY d.NgayLap, d.ID)
    FROM (
        SELECT ID, NgayLap, SoCT = ID2, ID1, LoaiCT, DienGiai,
               PsNo = CASE WHEN LoaiCT IN (N'TCN', N'TTH') THEN CAST(0 AS decimal(18,2)) ELSE ISNULL(TongThanhToan, 0) END,
               PsCo = CASE WHEN LoaiCT IN (N'TCN', N'TTH') THEN ISNULL(DaThanhToan, 0) ELSE CAST(0 AS decimal(18,2)) END
        FROM dbo.S10T_CongNoCT_PhaiThu
        WHERE MaKH = @MaKH
          AND NgayLap >= @TuNgay
          AND NgayLap < DATEADD(day, 1, @DenNgay)
    ) d
    ORDER BY STT;
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'ThuChungTu')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'ID2', N'Số phiếu thu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'NgayLap', N'Ngày thu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'MaKH', N'Khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'NguoiNop', N'Người nộp');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'LyDo', N'Lý do');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'ID2Ref', N'Chứng từ gốc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu', N'TongThanhToan', N'Tổng tiền thu');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'ThuChungTu_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu_Item', N'MaHD', N'Hóa đơn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu_Item', N'NgayHoaDon', N'Ngày hóa đơn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu_Item', N'TienHD', N'Tiền hóa đơn');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu_Item', N'TienCL', N'Còn lại');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuChungTu_Item', N'TienTT', N'Tiền thu');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'ThuKhachHang')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'ID2', N'Số phiếu thu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'NgayLap', N'Ngày thu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'MaKH', N'Khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'NguoiNop', N'Người nộp');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'LyDo', N'Lý do');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'ID2Ref', N'Đơn hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'LaThuCoc', N'Thu cọc');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang', N'TongThanhToan', N'Tổng tiền thu');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'ThuKhachHang_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang_Item', N'TongTien', N'Số tiền');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang_Item', N'GhiChu', N'Ghi chú');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'ThuKhachHang_Item', N'LaThuCoc', N'Thu cọc');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'PhaiThu')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThu', N'MaKH', N'Mã khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThu', N'TenKH', N'Tên khách hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThu', N'DuDauKy', N'Dư đầu kỳ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThu', N'PhatSinhNo', N'Phát sinh nợ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThu', N'PhatSinhCo', N'Phát sinh có');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThu', N'DuCuoiKy', N'Dư cuối kỳ');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'PhaiThuChiTiet')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThuChiTiet', N'NgayLap', N'Ngày');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThuChiTiet', N'SoCT', N'Số chứng từ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThuChiTiet', N'DienGiai', N'Diễn giải');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThuChiTiet', N'PhatSinhNo', N'Phát sinh nợ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThuChiTiet', N'PhatSinhCo', N'Phát sinh có');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'PhaiThuChiTiet', N'SoDu', N'Số dư');
END
GO
-- Posting of receipts (called by sys_GhiSo for MaNVu TCN / TTH / HDBH / HDBLe after their own rows): a receipt
-- posts a credit line on the customer's receivables and a general-ledger line (none when cancelled); a deposit
-- without lines gets its one line from the header. Then the customer's invoices are settled again from the
-- lines of the receipts that are not cancelled (DaThanhToan, TienConNo, HetNo), and each receipt keeps as
-- open credit (negative TienConNo) the part not applied to an existing invoice.
CREATE OR ALTER PROCEDURE dbo.S05S_GhiSo_PhieuThu
    @sID1 nvarchar(50),
    @MaNVu nvarchar(50),
    @LoaiCT nvarchar(20)
AS
BEGIN
    DECLARE @MaKH nvarchar(50) = NULL;
    IF @MaNVu IN (N'TCN', N'TTH')
    BEGIN
        SELECT @MaKH = MaKH FROM dbo.S05T_ThuChiTien WHERE ID1 = @sID1;

        IF @MaNVu = N'TTH' AND NOT EXISTS (SELECT 1 FROM dbo.S05T_ThuChiTien_ITEM WHERE ID1 = @sID1)
            INSERT INTO dbo.S05T_ThuChiTien_ITEM (ID1, MaKH, TongTien, LaThuCoc)
            SELECT ID1, MaKH, TongThanhToan, LaThuCoc FROM dbo.S05T_ThuChiTien WHERE ID1 = @sID1;

        INSERT INTO dbo.S10T_CongNoCT_PhaiThu (ID1, ID2, MaKH, LoaiCT, NgayLap, DienGiai, HetNo, TongThanhToan, DaThanhToan, TienConNo)
        SELECT ID1, ID2, MaKH, @LoaiCT, NgayLap, ISNULL(LyDo, N'Phiếu thu ' + ISNULL(ID2, N'')), 0, 0, ISNULL(TongThanhToan, 0), -ISNULL(TongThanhToan, 0)
        FROM dbo.S05T_ThuChiTien
        WHERE ID1 = @sID1 AND ISNULL(Huy, 0) = 0;

        INSERT INTO dbo.S10T_SoTongHop (ID1, MaKH, NgayLap, NguoiNop, DienGiai, SoPhieu, LoaiPhieu, LoaiCT, TienHangPhaiThu)
        SELECT ID1, MaKH, NgayLap, NguoiNop, ISNULL(LyDo, N'Phiếu thu'), ID2, N'Phiếu thu', @LoaiCT, 0
        FROM dbo.S05T_ThuChiTien
        WHERE ID1 = @sID1 AND ISNULL(Huy, 0) = 0;
    END
    ELSE
        SELECT @MaKH = MaKH FROM dbo.S04T_HOADONBAN_INFO WHERE ID1 = @sID1;

    IF ISNULL(@MaKH, N'') = N''
        RETURN;

    UPDATE c
    SET DaThanhToan = ISNULL((SELECT SUM(ISNULL(i.TienTT, 0))
                              FROM dbo.S05T_ThuChiTien_ITEM i
                              INNER JOIN dbo.S05T_ThuChiTien m ON m.ID1 = i.ID1
                              WHERE i.MaHD = c.ID1 AND ISNULL(m.Huy, 0) = 0), 0)
    FROM dbo.S10T_CongNoCT_PhaiThu c
    WHERE c.MaKH = @MaKH AND c.LoaiCT NOT IN (N'TCN', N'TTH');

    UPDATE dbo.S10T_CongNoCT_PhaiThu
    SET TienConNo = ISNULL(TongThanhToan, 0) - ISNULL(DaThanhToan, 0),
        HetNo = CASE WHEN ISNULL(TongThanhToan, 0) - ISNULL(DaThanhToan, 0) <= 0 THEN 1 ELSE 0 END
    WHERE MaKH = @MaKH AND LoaiCT NOT IN (N'TCN', N'TTH');

    UPDATE r
    SET TienConNo = ISNULL((SELECT SUM(ISNULL(i.TienTT, 0))
                            FROM dbo.S05T_ThuChiTien_ITEM i
                            WHERE i.ID1 = r.ID1
                              AND EXISTS (SELECT 1 FROM dbo.S10T_CongNoCT_PhaiThu h
                                          WHERE h.ID1 = i.MaHD AND h.LoaiCT NOT IN (N'TCN', N'TTH'))), 0) - ISNULL(r.DaThanhToan, 0)
    FROM dbo.S10T_CongNoCT_PhaiThu r
    WHERE r.MaKH = @MaKH AND r.LoaiCT IN (N'TCN', N'TTH');

    UPDATE dbo.S10T_CongNoCT_PhaiThu
    SET HetNo = CASE WHEN ISNULL(TienConNo, 0) = 0 THEN 1 ELSE 0 END
    WHERE MaKH = @MaKH AND LoaiCT IN (N'TCN', N'TTH');
END
GO
