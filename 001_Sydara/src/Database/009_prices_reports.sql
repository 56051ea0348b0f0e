-- Price lists, colours and sizes, reports: the stock report procedure and the column captions of
-- the BangGia*, MauSac, Size and stock report schemas.
-- Stock by product and warehouse for @TuNgay..@DenNgay (text dates, e.g. 'MM/dd/yyyy'): opening,
-- receipts, issues and closing from the stock ledger, and today's stock from V01_BC_TonKho.
CREATE OR ALTER PROCEDURE dbo.S10S_BC_TonKho
    @TuNgay nvarchar(30) = NULL,
    @DenNgay nvarchar(30) = NULL
AS
BEGIN
    DECLARE @tu datetime = CAST(CAST(GETDATE() AS date) AS datetime);
    DECLARE @den datetime = DATEADD(day, 1, CAST(GETDATE() AS date));
    IF ISNULL(@TuNgay, N'') <> N''
        SET @tu = CAST(@TuNgay AS date);
    IF ISNULL(@DenNgay, N'') <> N''
        SET @den = DATEADD(day, 1, CAST(@DenNgay AS date));
    SELECT t.MaHang, TenHang_V = h.TenHang_V, DVT = h.DVT, t.MaKho,
           TonDau = SUM(CASE WHEN s.NgayLap < @tu THEN ISNULL(s.SLNhap, 0) - ISNULL(s.SLXuat, 0) ELSE 0 END),
           SLNhap = SUM(CASE WHEN s.NgayLap >= @tu AND s.NgayLap < @den THEN ISNULL(s.SLNhap, 0) ELSE 0 END),
           SLXuat = SUM(CASE WHEN s.NgayLap >= @tu AND s.NgayLap < @den THEN ISNULL(s.SLXuat, 0) ELSE 0 END),
           TonCuoi = SUM(CASE WHEN s.NgayLap < @den THEN ISNULL(s.SLNhap, 0) - ISNULL(s.SLXuat, 0) ELSE 0 END),
           SLTon = t.SLTon
    FROM dbo.V01_BC_TonKho t
    INNER JOIN dbo.S10T_SoHangHoa s ON s.MaHang = t.MaHang AND s.MaKho = t.MaKho
    LEFT JOIN dbo.S00T_HangHoa h ON h.MaHang = t.MaHang
    GROUP BY t.MaHang, h.TenHang_V, h.DVT, t.MaKho, t.SLTon
    ORDER BY t.MaHang, t.MaKho;
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'BangGia')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia', N'MaBG', N'Mã bảng giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia', N'TenBG_V', N'Tên bảng giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia', N'MaBGMacDinh', N'Mặc định');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia', N'SuDung', N'Sử dụng');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'BangGia_Item')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia_Item', N'MaHang', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia_Item', N'MaHangPrimary', N'Mã hàng chính');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia_Item', N'TenHang_V', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia_Item', N'MaDVT', N'Đơn vị tính');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia_Item', N'Gia1', N'Giá');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BangGia_Item', N'Gia2', N'Giá ĐVT quy đổi');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'MauSac')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'MauSac', N'MaMau', N'Mã màu');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'MauSac', N'TenMau', N'Tên màu');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'Size')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'Size', N'MaSize', N'Mã size');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'Size', N'TenSize', N'Tên size');
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_I18n WHERE I18nForm = N'BcTonKho')
BEGIN
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'MaHang', N'Mã hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'TenHang_V', N'Tên hàng');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'DVT', N'Đơn vị tính');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'MaKho', N'Kho');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'TonDau', N'Tồn đầu kỳ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'SLNhap', N'Nhập trong kỳ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'SLXuat', N'Xuất trong kỳ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'TonCuoi', N'Tồn cuối kỳ');
    INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption) VALUES (N'BcTonKho', N'SLTon', N'Tồn hiện tại');
END
GO
