-- Faults seen around documents (F1). Stock-ledger rows posted before sys_GhiSo wrote the LoaiCT code
-- into LoaiPhieu (003_views_procs.sql) carry N'Nhập'/N'Xuất' there; they take their LoaiCT, so a
-- product's related-documents tab opens their document too.
UPDATE dbo.S10T_SoHangHoa SET LoaiPhieu = LoaiCT WHERE LoaiPhieu IN (N'Nhập', N'Xuất');
GO
