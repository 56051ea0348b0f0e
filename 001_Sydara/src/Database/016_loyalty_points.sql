-- Loyalty card totals (issue 22). S10T_SoTheVip holds the card each posted sale counted on, so that
-- sys_GhiSo also recomputes the card a sale leaves (its card changed, or it was deleted).
IF OBJECT_ID(N'dbo.S10T_SoTheVip', N'U') IS NULL
CREATE TABLE dbo.S10T_SoTheVip (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    MaTheVip nvarchar(50) NULL
);
GO
INSERT INTO dbo.S10T_SoTheVip (ID1, MaTheVip)
SELECT h.ID1, h.MaTheVip FROM dbo.S04T_HOADONBAN_INFO h
WHERE ISNULL(h.Huy, 0) = 0 AND ISNULL(h.MaTheVip, N'') <> N''
  AND NOT EXISTS (SELECT 1 FROM dbo.S10T_SoTheVip s WHERE s.ID1 = h.ID1);
GO
-- Recomputes card @MaThe from its sales (invoices and POS sales, not deleted) and its redemption slips
-- (S04T_PhieuTraHangKH_INFO, written by DoiDiemDialog): DoanhSoTichLuy is the sales total; every
-- HeSoQuyDoiDiem of it earns HeSoQuyDoiDiem_SoDiem points (DiemTichLuy); a point is worth the card's
-- HeSoQuyDoiTien, else its type's, else HeSoQuyDoiDiem (as the dialog pays it), which turns the slips'
-- money (TienDaSuDung) into points used (DiemDaSuDung) and the points into money (TienTichLuy,
-- TienConLai); DiemConLai is the default points plus the earned ones less the used ones; MucChietKhau is
-- the level those points reach.
CREATE OR ALTER PROCEDURE dbo.S07S_TinhDiemTheVip
    @MaThe nvarchar(50)
AS
BEGIN
    IF ISNULL(@MaThe, N'') = N''
        RETURN;
    DECLARE @GiaTriDiem float, @DoanhSo float, @TienDaSuDung float;
    SELECT @GiaTriDiem = CASE WHEN ISNULL(ISNULL(a.HeSoQuyDoiTien, b.HeSoQuyDoiTien), 0) > 0
                              THEN ISNULL(a.HeSoQuyDoiTien, b.HeSoQuyDoiTien) ELSE ISNULL(a.HeSoQuyDoiDiem, 0) END
    FROM dbo.S07T_TheVip a
    LEFT JOIN dbo.S07T_LoaiTheVip b ON a.LoaiThe = b.MaLoaiThe
    WHERE a.MaThe = @MaThe;
    SELECT @DoanhSo = ISNULL(SUM(ISNULL(TongTien, 0)), 0)
    FROM dbo.S04T_HOADONBAN_INFO
    WHERE MaTheVip = @MaThe AND ISNULL(Huy, 0) = 0;
    SELECT @TienDaSuDung = ISNULL(SUM(ISNULL(TongTien, 0)), 0)
    FROM dbo.S04T_PhieuTraHangKH_INFO
    WHERE MaTheVip = @MaThe AND ISNULL(Huy, 0) = 0;

    UPDATE dbo.S07T_TheVip
    SET DoanhSoTichLuy = @DoanhSo,
        DiemTichLuy = ISNULL(FLOOR(@DoanhSo / NULLIF(HeSoQuyDoiDiem, 0)) * ISNULL(HeSoQuyDoiDiem_SoDiem, 1), 0),
        TienDaSuDung = @TienDaSuDung,
        DiemDaSuDung = ISNULL(@TienDaSuDung / NULLIF(@GiaTriDiem, 0), 0)
    WHERE MaThe = @MaThe;
    UPDATE dbo.S07T_TheVip
    SET TienTichLuy = DiemTichLuy * ISNULL(@GiaTriDiem, 0),
        DiemConLai = ISNULL(SoDiemMacDinh, 0) + DiemTichLuy - DiemDaSuDung,
        TienConLai = (ISNULL(SoDiemMacDinh, 0) + DiemTichLuy - DiemDaSuDung) * ISNULL(@GiaTriDiem, 0)
    WHERE MaThe = @MaThe;
    -- The card's level follows its points as the card form picks it: default plus earned points in
    -- [TuGiaTri, DenGiaTri), the card type's rows before the general ones, else 0.
    UPDATE a
    SET MucChietKhau = ISNULL((SELECT TOP 1 k.ChietKhau
                               FROM dbo.S07T_KhaiBaoMucChietKhau k
                               WHERE ISNULL(a.SoDiemMacDinh, 0) + ISNULL(a.DiemTichLuy, 0) >= k.TuGiaTri
                                 AND ISNULL(a.SoDiemMacDinh, 0) + ISNULL(a.DiemTichLuy, 0) < k.DenGiaTri
                                 AND (k.MaLoaiThe = a.LoaiThe OR ISNULL(k.MaLoaiThe, N'') = N'')
                               ORDER BY CASE WHEN k.MaLoaiThe = a.LoaiThe THEN 0 ELSE 1 END, k.MaCK), 0)
    FROM dbo.S07T_TheVip a
    WHERE a.MaThe = @MaThe;
END
GO
