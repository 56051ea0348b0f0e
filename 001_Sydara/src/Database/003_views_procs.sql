-- Views and stored procedures the code calls. Dates arrive as text ('yyyy-MM-dd', 'yyyy-MM-dd HH:mm:ss' or 'MM/dd/yyyy').
CREATE OR ALTER VIEW dbo.S00V_NhanVien
AS
SELECT MaNV = MaKH, TenNV_V = TenKH_V
FROM dbo.S00T_KhachHang
WHERE IsNV = 1 AND ISNULL(Huy, 0) = 0;
GO
CREATE OR ALTER VIEW dbo.V01_BC_TonKho
AS
SELECT MaHang, MaKho, SLTon = SUM(ISNULL(SLNhap, 0) - ISNULL(SLXuat, 0))
FROM dbo.S10T_SoHangHoa
GROUP BY MaHang, MaKho;
GO
-- Next document key (ID1) for counter @aCongTy; sys_sTangDVCS consumes it after the insert.
CREATE OR ALTER PROCEDURE dbo.sys_GetMaDVCS
    @aCongTy nvarchar(50)
AS
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = @aCongTy)
        INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (@aCongTy, @aCongTy, 0, 0);
    SELECT MaDVCS = TienTo + CAST(SoDVCS + 1 AS nvarchar(20))
    FROM dbo.sys_CongTo
    WHERE MaCongTo = @aCongTy;
END
GO
-- Next document number (ID2), e.g. HDBH000001; sys_sTangCongTo consumes it after the insert.
CREATE OR ALTER PROCEDURE dbo.sys_GetCounter
    @aCongTy nvarchar(50),
    @phieuKH bit = 0,
    @ngay nvarchar(30) = NULL
AS
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = @aCongTy)
        INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (@aCongTy, @aCongTy, 0, 0);
    SELECT SoCT = TienTo + RIGHT(N'000000' + CAST(SoCongTo + 1 AS nvarchar(20)), 6)
    FROM dbo.sys_CongTo
    WHERE MaCongTo = @aCongTy;
END
GO
CREATE OR ALTER PROCEDURE dbo.sys_sTangDVCS
    @aCongTy nvarchar(50)
AS
BEGIN
    UPDATE dbo.sys_CongTo SET SoDVCS = SoDVCS + 1 WHERE MaCongTo = @aCongTy;
END
GO
CREATE OR ALTER PROCEDURE dbo.sys_sTangCongTo
    @aCongTy nvarchar(50)
AS
BEGIN
    UPDATE dbo.sys_CongTo SET SoCongTo = SoCongTo + 1 WHERE MaCongTo = @aCongTy;
END
GO
-- Posting: rewrites the ledger rows of document @sID1. Sales invoices (MaNVu HDBH/HDBLe) post
-- stock issues, a receivable line and a general-ledger line, and update their loyalty card; stock slips post receipts (PNK) or
-- issues (PXK); purchase invoices (HDMH) post stock receipts and a payable line; receipts (TCN/TTH)
-- a credit line and a general-ledger line; a cancelled document posts nothing.
-- A stock-ledger row's LoaiPhieu is the document's LoaiCT code, which a product's related-documents
-- tab resolves to the document it opens (Drilldown/LoaiCtEntityResolver).
CREATE OR ALTER PROCEDURE dbo.sys_GhiSo
    @sID1 nvarchar(50),
    @MaNVu nvarchar(50),
    @LoaiCT nvarchar(20),
    @User nvarchar(100) = N'',
    @LoaiGS int = 0
AS
BEGIN
    DELETE FROM dbo.S10T_SoHangHoa WHERE ID1 = @sID1;
    DELETE FROM dbo.S10T_CongNoCT_PhaiThu WHERE ID1 = @sID1;
    DELETE FROM dbo.S10T_SoTongHop WHERE ID1 = @sID1;
    DELETE FROM dbo.S10T_CongNoCT_PhaiTra WHERE ID1 = @sID1;
    IF @MaNVu IN (N'HDBH', N'HDBLe')
    BEGIN
        INSERT INTO dbo.S10T_SoHangHoa (ID1, ID2, LoaiPhieu, LoaiCT, NgayLap, MaKH, MaKho, MaHang, MaBienThe, DVT, SLNhap, SLXuat, SoLuong, Gia, DonGia, TienHang)
        SELECT m.ID1, m.ID2, @LoaiCT, @LoaiCT, m.NgayLap, m.MaKH, ISNULL(i.MaKho, m.MaKho), i.MaHang, ISNULL(i.MaBienThe, i.MaHang), i.MaDVT,
               0, ISNULL(i.SoLuong, 0), ISNULL(i.SoLuong, 0), i.GiaBan, i.GiaBan, i.ThanhTien
        FROM dbo.S04T_HOADONBAN_ITEM i
        INNER JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
        WHERE m.ID1 = @sID1 AND ISNULL(m.Huy, 0) = 0 AND ISNULL(i.MaHang, N'') <> N'';

        INSERT INTO dbo.S10T_CongNoCT_PhaiThu (ID1, ID2, MaKH, LoaiCT, NgayLap, DienGiai, HetNo, TongThanhToan, DaThanhToan, TienConNo, NgayHoaDon)
        SELECT ID1, ID2, MaKH, @LoaiCT, NgayLap, N'Hóa đơn bán hàng ' + ISNULL(ID2, N''), 0, ISNULL(TongTien, 0), 0, ISNULL(TongTien, 0), NgayLap
        FROM dbo.S04T_HOADONBAN_INFO
        WHERE ID1 = @sID1 AND ISNULL(Huy, 0) = 0;

        INSERT INTO dbo.S10T_SoTongHop (ID1, MaKH, NgayLap, NguoiNop, DienGiai, SoPhieu, LoaiPhieu, LoaiCT, TienHangPhaiThu)
        SELECT ID1, MaKH, NgayLap, TenKH, N'Hóa đơn bán hàng', ID2, N'Hóa đơn', @LoaiCT, ISNULL(TongTien, 0)
        FROM dbo.S04T_HOADONBAN_INFO
        WHERE ID1 = @sID1 AND ISNULL(Huy, 0) = 0;

        -- The loyalty card the sale counted on before and the one it counts on now are recomputed
        -- (S10T_SoTheVip and dbo.S07S_TinhDiemTheVip in 016_loyalty_points.sql).
        DECLARE @TheVipCu nvarchar(50) = (SELECT MaTheVip FROM dbo.S10T_SoTheVip WHERE ID1 = @sID1);
        DELETE FROM dbo.S10T_SoTheVip WHERE ID1 = @sID1;
        INSERT INTO dbo.S10T_SoTheVip (ID1, MaTheVip)
        SELECT ID1, MaTheVip FROM dbo.S04T_HOADONBAN_INFO
        WHERE ID1 = @sID1 AND ISNULL(Huy, 0) = 0 AND ISNULL(MaTheVip, N'') <> N'';
        DECLARE @TheVipMoi nvarchar(50) = (SELECT MaTheVip FROM dbo.S10T_SoTheVip WHERE ID1 = @sID1);
        EXEC dbo.S07S_TinhDiemTheVip @TheVipCu;
        IF ISNULL(@TheVipMoi, N'') <> ISNULL(@TheVipCu, N'')
            EXEC dbo.S07S_TinhDiemTheVip @TheVipMoi;
    END
    -- Goods receipt (NhapKho): stock in, to the line's warehouse or the slip's KhoNhap.
    IF @MaNVu = N'PNK'
    BEGIN
        INSERT INTO dbo.S10T_SoHangHoa (ID1, ID2, LoaiPhieu, LoaiCT, NgayLap, MaKH, MaKho, MaHang, MaBienThe, DVT, SLNhap, SLXuat, SoLuong, Gia, DonGia, TienHang)
        SELECT m.ID1, m.ID2, @LoaiCT, @LoaiCT, m.NgayLap, m.MaKH, ISNULL(NULLIF(i.MaKho, N''), m.KhoNhap), i.MaHang, ISNULL(i.MaBienThe, i.MaHang), i.MaDVT,
               ISNULL(i.SoLuong, 0), 0, ISNULL(i.SoLuong, 0), i.GiaVon, i.GiaVon, i.ThanhTien
        FROM dbo.S01T_PhieuNXCKho_ITEM i
        INNER JOIN dbo.S01T_PhieuNXCKho_INFO m ON m.ID1 = i.ID1
        WHERE m.ID1 = @sID1 AND ISNULL(m.Huy, 0) = 0 AND ISNULL(i.Huy, 0) = 0 AND ISNULL(i.MaHang, N'') <> N'';
    END
    -- Goods issue (XuatKho): stock out, from the line's warehouse or the slip's KhoXuat.
    IF @MaNVu = N'PXK'
    BEGIN
        INSERT INTO dbo.S10T_SoHangHoa (ID1, ID2, LoaiPhieu, LoaiCT, NgayLap, MaKH, MaKho, MaHang, MaBienThe, DVT, SLNhap, SLXuat, SoLuong, Gia, DonGia, TienHang)
        SELECT m.ID1, m.ID2, @LoaiCT, @LoaiCT, m.NgayLap, m.MaKH, ISNULL(NULLIF(i.MaKho, N''), m.KhoXuat), i.MaHang, ISNULL(i.MaBienThe, i.MaHang), i.MaDVT,
               0, ISNULL(i.SoLuong, 0), ISNULL(i.SoLuong, 0), i.GiaVon, i.GiaVon, i.ThanhTien
        FROM dbo.S01T_PhieuNXCKho_ITEM i
        INNER JOIN dbo.S01T_PhieuNXCKho_INFO m ON m.ID1 = i.ID1
        WHERE m.ID1 = @sID1 AND ISNULL(m.Huy, 0) = 0 AND ISNULL(i.Huy, 0) = 0 AND ISNULL(i.MaHang, N'') <> N'';
    END
    -- Purchase invoice (HDMH): stock in, and a payable line for the supplier (MaKH).
    IF @MaNVu = N'HDMH'
    BEGIN
        INSERT INTO dbo.S10T_SoHangHoa (ID1, ID2, LoaiPhieu, LoaiCT, NgayLap, MaKH, MaKho, MaHang, MaBienThe, DVT, SLNhap, SLXuat, SoLuong, Gia, DonGia, TienHang)
        SELECT m.ID1, m.ID2, @LoaiCT, @LoaiCT, m.NgayLap, m.MaKH, ISNULL(i.MaKho, m.MaKho), i.MaHang, ISNULL(i.MaBienThe, i.MaHang), i.MaDVT,
               ISNULL(i.SoLuong, 0), 0, ISNULL(i.SoLuong, 0), i.DonGia, i.DonGia, i.ThanhTien
        FROM dbo.S03T_HoaDonMua_ITEM i
        INNER JOIN dbo.S03T_HoaDonMua_INFO m ON m.ID1 = i.ID1
        WHERE m.ID1 = @sID1 AND ISNULL(m.Huy, 0) = 0 AND ISNULL(i.MaHang, N'') <> N'';

        INSERT INTO dbo.S10T_CongNoCT_PhaiTra (ID1, ID2, MaKH, LoaiCT, NgayLap, DienGiai, HetNo, TongThanhToan, DaThanhToan, TienConNo, NgayHoaDon)
        SELECT ID1, ID2, MaKH, @LoaiCT, NgayLap, N'Hóa đơn mua hàng ' + ISNULL(ID2, N''), 0, ISNULL(TongTien, 0), 0, ISNULL(TongTien, 0), NgayLap
        FROM dbo.S03T_HoaDonMua_INFO
        WHERE ID1 = @sID1 AND ISNULL(Huy, 0) = 0;
    END
    -- Receipts (TCN against invoices, TTH deposits) post their credit, and every receipt or invoice posting
    -- settles the customer's invoices again (dbo.S05S_GhiSo_PhieuThu in 008_receipts_receivables.sql).
    IF @MaNVu IN (N'TCN', N'TTH', N'HDBH', N'HDBLe')
        EXEC dbo.S05S_GhiSo_PhieuThu @sID1, @MaNVu, @LoaiCT;
END
GO
-- Customer's open receivable up to @DenNgay, leaving out document @ID1 (the invoice being edited).
CREATE OR ALTER PROCEDURE dbo.S10S_LayCongNoDK_PhaiThu_HDS
    @DenNgay nvarchar(max),
    @MaKH nvarchar(max),
    @Type nvarchar(max) = N'1',
    @MaBP nvarchar(max) = N'',
    @ID1 nvarchar(max) = N'',
    @User nvarchar(max) = N''
AS
BEGIN
    DECLARE @d datetime = GETDATE();
    IF ISNULL(@DenNgay, N'') <> N''
        SET @d = DATEADD(day, 1, CAST(@DenNgay AS date));
    SELECT MaKH = @MaKH, DuDK = ISNULL(SUM(TienConNo), 0)
    FROM dbo.S10T_CongNoCT_PhaiThu
    WHERE MaKH = @MaKH
      AND HetNo = 0
      AND NgayLap < @d
      AND ID1 <> ISNULL(@ID1, N'');
END
GO
-- Open payables up to @DenNgay from the purchase invoices' postings: one row for supplier @MaKH,
-- or one row per supplier when @MaKH is blank.
CREATE OR ALTER PROCEDURE dbo.S10S_LayCongNoDK_PhaiTra
    @DenNgay nvarchar(max) = N'',
    @MaKH nvarchar(max) = N'',
    @type nvarchar(max) = N'0',
    @MaBP nvarchar(max) = N'',
    @User nvarchar(max) = N''
AS
BEGIN
    DECLARE @d datetime = GETDATE();
    IF ISNULL(@DenNgay, N'') <> N''
        SET @d = DATEADD(day, 1, CAST(@DenNgay AS date));
    IF ISNULL(@MaKH, N'') <> N''
        SELECT MaKH = @MaKH, DuDK = CAST(ISNULL(SUM(TienConNo), 0) AS float)
        FROM dbo.S10T_CongNoCT_PhaiTra
        WHERE MaKH = @MaKH AND HetNo = 0 AND NgayLap < @d;
    ELSE
        SELECT MaKH, DuDK = CAST(SUM(TienConNo) AS float)
        FROM dbo.S10T_CongNoCT_PhaiTra
        WHERE HetNo = 0 AND NgayLap < @d
        GROUP BY MaKH
        ORDER BY MaKH;
END
GO
-- Stock on hand of item @MaHang in warehouse @MaKho at @DenNgay.
CREATE OR ALTER PROCEDURE dbo.S10S_LaySLTonKhoHienTai
    @DenNgay nvarchar(30),
    @MaHang nvarchar(100),
    @MaKho nvarchar(50)
AS
BEGIN
    DECLARE @d datetime = GETDATE();
    IF ISNULL(@DenNgay, N'') <> N''
        SET @d = CAST(@DenNgay AS datetime);
    SELECT SLTon = ISNULL(SUM(ISNULL(SLNhap, 0) - ISNULL(SLXuat, 0)), 0)
    FROM dbo.S10T_SoHangHoa
    WHERE (MaHang = @MaHang OR MaBienThe = @MaHang)
      AND MaKho = @MaKho
      AND NgayLap <= @d;
END
GO
-- Receivables of customer @MaKh by document, dated @TuNgay..@DenNgay.
CREATE OR ALTER PROCEDURE dbo.S10S_BC_CongNoPhaiThu_TheoChungTu
    @TuNgay datetime,
    @DenNgay datetime,
    @TuKhoan nvarchar(50) = N'',
    @DenKhoan nvarchar(50) = N'',
    @MaKh nvarchar(50) = N'',
    @Tier int = 1,
    @ModeToken nvarchar(10) = N'v',
    @ForceDrillThrough int = 0
AS
BEGIN
    SELECT SoPhieuNhap = ID2,
           NgayLap,
           SoTienHD = ISNULL(TongThanhToan, 0),
           DaThanhToan = ISNULL(DaThanhToan, 0),
           ConLai = ISNULL(TienConNo, 0),
           MaKH,
           DienGiai
    FROM dbo.S10T_CongNoCT_PhaiThu
    WHERE (ISNULL(@MaKh, N'') = N'' OR MaKH = @MaKh)
      AND NgayLap >= @TuNgay
      AND NgayLap < DATEADD(day, 1, @DenNgay)
    ORDER BY NgayLap, ID2;
END
GO
-- Promotion programs valid on @NgayLap for customer @MaKH.
CREATE OR ALTER PROCEDURE dbo.S07F_LayChuongTrinhKM
    @MaKH nvarchar(50) = N'',
    @NgayLap nvarchar(30),
    @Lang nvarchar(10) = N'v'
AS
BEGIN
    DECLARE @d datetime = CAST(@NgayLap AS datetime);
    SELECT ID1, ID2, LoaiKMai, TenKM_V
    FROM dbo.S07T_ChuongTrinhKM_INFO
    WHERE ISNULL(Huy, 0) = 0
      AND (TuNgay IS NULL OR TuNgay <= @d)
      AND (DenNgay IS NULL OR DenNgay >= @d)
      AND (ISNULL(MaKH, N'') = N'' OR MaKH = @MaKH)
    ORDER BY ID2;
END
GO
-- Invoice discount (KMHoaDon): the band of program @MaKM_In that contains @TienHang.
CREATE OR ALTER PROCEDURE dbo.S07S_TinhChietKhauHoaDon
    @MaKM_In nvarchar(50),
    @TienHang float
AS
BEGIN
    SELECT TOP 1 CK = ISNULL(CK, 0), TienCK = ISNULL(TienCK, 0), STCK = ISNULL(STCK, 0)
    FROM dbo.S07T_ChuongTrinhKM_ITEM
    WHERE ID1 = @MaKM_In
      AND @TienHang >= ISNULL(TuGiaTri, 0)
      AND (ISNULL(DenGiaTri, 0) = 0 OR @TienHang <= DenGiaTri)
    ORDER BY TuGiaTri DESC;
END
GO
-- Item prices/discounts (KMMaHang) of program @MaKM_In for the '|'-joined item codes @MaMH_In.
CREATE OR ALTER PROCEDURE dbo.S07S_LayChietKhauHangHoa
    @MaKM_In nvarchar(50),
    @MaMH_In nvarchar(max) = N''
AS
BEGIN
    SELECT i.MaHang, i.MaDVT, TuGiaTri = ISNULL(i.TuGiaTri, 0), DenGiaTri = ISNULL(i.DenGiaTri, 0),
           GiaBan = ISNULL(i.GiaBan, 0), CK = ISNULL(i.CK, 0), TienCK = ISNULL(i.TienCK, 0),
           i.LoaiGC, i.ColApDungGT, i.ApDungPhanDoan, i.UpdateGia, i.UpdateCK, m.ID2
    FROM dbo.S07T_ChuongTrinhKM_ITEM i
    INNER JOIN dbo.S07T_ChuongTrinhKM_INFO m ON m.ID1 = i.ID1
    WHERE i.ID1 = @MaKM_In
      AND N'|' + ISNULL(@MaMH_In, N'') + N'|' LIKE N'%|' + i.MaHang + N'|%'
    ORDER BY i.MaHang, i.TuGiaTri;
END
GO
-- Gift rules (KMTangHang) of program @MaKM_In: KMai = 0 rows are the required items, KMai = 1 the gifts.
CREATE OR ALTER PROCEDURE dbo.S07S_LayChietKhauHangTangHang
    @MaKM_In nvarchar(50)
AS
BEGIN
    -- The programme line's own name, else the product's.
    SELECT NhomKM = ISNULL(i.NhomKM, 0), KMai = ISNULL(i.KMai, 0), i.MaHang,
           TenHang = ISNULL(NULLIF(i.TenHang, N''), h.TenHang_V), DVT = i.MaDVT, SoLuong = ISNULL(i.SoLuong, 0)
    FROM dbo.S07T_ChuongTrinhKM_ITEM i
    LEFT JOIN dbo.S00T_HangHoa h ON h.MaHang = i.MaHang
    WHERE i.ID1 = @MaKM_In
    ORDER BY i.NhomKM, i.ID;
END
GO
-- Lines of sales order @masterId1, for import into a sales invoice.
CREATE OR ALTER PROCEDURE dbo.S04S_GetDonDatHangBanItem
    @masterId1 nvarchar(50)
AS
BEGIN
    SELECT IDItemReft = ID, MaHang, MaBienThe, TenHang2, MaDVT, MaKho, SoLuong, GiaBan = DonGia, DonGia, TienHang, CK, TienCK, ThanhTien, RowOrder
    FROM dbo.S04T_DonDatHangBan_ITEM
    WHERE ID1 = @masterId1
    ORDER BY RowOrder, ID;
END
GO
-- Stock count sheet: book quantity (TonLT) per item and warehouse at @DenNgay.
CREATE OR ALTER PROCEDURE dbo.S01S_PhieuKiemKe
    @DenNgay datetime,
    @MaKho nvarchar(50) = N'',
    @MaHang nvarchar(50) = N'',
    @NhomHang nvarchar(50) = N'',
    @lang nvarchar(10) = N'v'
AS
BEGIN
    SELECT k.MaKho, h.MaHang, MaBienThe = h.MaHang, TenHang = h.TenHang_V, DVT = h.DVT, MaDVT = h.DVT,
           TenDVT = ISNULL(d.TenDVT, h.DVT),
           TonLT = ISNULL(s.SLTon, 0), TonTT = ISNULL(s.SLTon, 0), ChenhLech = CAST(0 AS float), DaKiemKe = CAST(0 AS bit)
    FROM dbo.S00T_HangHoa h
    CROSS JOIN dbo.S00T_DMKho k
    LEFT JOIN dbo.S00T_DonViTinh d ON d.MaDVT = h.DVT
    LEFT JOIN (
        SELECT MaHang, MaKho, SLTon = SUM(ISNULL(SLNhap, 0) - ISNULL(SLXuat, 0))
        FROM dbo.S10T_SoHangHoa
        WHERE NgayLap < DATEADD(day, 1, @DenNgay)
        GROUP BY MaHang, MaKho
    ) s ON s.MaHang = h.MaHang AND s.MaKho = k.MaKho
    WHERE ISNULL(h.Huy, 0) = 0
      AND ISNULL(k.Huy, 0) = 0
      AND (ISNULL(@MaKho, N'') = N'' OR k.MaKho = @MaKho)
      AND (ISNULL(@MaHang, N'') = N'' OR h.MaHang = @MaHang)
      AND (ISNULL(@NhomHang, N'') = N'' OR h.NhomHang = @NhomHang)
    ORDER BY k.MaKho, h.MaHang;
END
GO
-- Closes purchase order @ID1.
CREATE OR ALTER PROCEDURE dbo.AP_CloseOrder
    @ID1 nvarchar(50),
    @UserID nvarchar(100) = N''
AS
BEGIN
    UPDATE dbo.S03T_DonDatHangMua_INFO
    SET TrangThaiCT = N'Dong', UserCapNhat = @UserID, NgayCapNhat = GETDATE()
    WHERE ID1 = @ID1;
END
GO
