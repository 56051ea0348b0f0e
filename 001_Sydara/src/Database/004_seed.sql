-- Rows a fresh database needs to start: administrator, settings, counters, lists, company, default lookups.
-- Administrator: user 'admin', password 'admin' (DesktopSha256PasswordHasher: Base64(SHA256("admin:[<salt>]"))).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_GroupUser WHERE GroupID = 1)
    INSERT INTO dbo.sys_GroupUser (GroupID, GroupName, GroupType) VALUES (1, N'admin', 3);
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_User WHERE UserID = N'admin')
    INSERT INTO dbo.sys_User (UserID, UserName, Password, Salt, EmpID, MaCNBP, GroupID)
    VALUES (N'admin', N'Quản trị', N'shvaWy94sCCZ9fK/URWST0lnJ/Yc6TNB4OS2OzmVTjQ=', N'U3lkYXJhQWRtaW5TYWx0MQ==', N'admin', N'', 1);
GO
IF NOT EXISTS (SELECT 1 FROM dbo.CompanyInfo WHERE ID = 1)
    INSERT INTO dbo.CompanyInfo (ID, Company) VALUES (1, N'');
GO
-- System settings read by the code (flags: '1' on, '0' off).
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'CongNoHDS')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'CongNoHDS', N'Lấy nợ cũ khách hàng vào hóa đơn bán', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'ApTheoTyLeCKMaster')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'ApTheoTyLeCKMaster', N'Áp chiết khấu tổng theo tỷ lệ cho từng dòng', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'CanhBaoXuatDuoiMin')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'CanhBaoXuatDuoiMin', N'Cảnh báo xuất dưới tồn tối thiểu', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'CanhBaoXuatVuotDonHang')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'CanhBaoXuatVuotDonHang', N'Cảnh báo xuất vượt đơn hàng', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'LotDateCanhBaoXuatVuotSLLot')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'LotDateCanhBaoXuatVuotSLLot', N'Cảnh báo xuất vượt số lượng lô', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'LotDateCanhBaoXuatHetHanDung')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'LotDateCanhBaoXuatHetHanDung', N'Cảnh báo xuất lô hết hạn dùng', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'CanhBaoDonHangVuotSoLuongKhaDung')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'CanhBaoDonHangVuotSoLuongKhaDung', N'Cảnh báo đơn hàng vượt số lượng khả dụng', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'CanhBaoTonTheoDVTCoBan')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'CanhBaoTonTheoDVTCoBan', N'Cảnh báo tồn theo đơn vị tính cơ bản', N'0');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HeThong WHERE MaTS = N'CanhBaoTonTheoDVTCW')
    INSERT INTO dbo.S00T_HeThong (MaTS, TenTS, GiaTri) VALUES (N'CanhBaoTonTheoDVTCW', N'Cảnh báo tồn theo đơn vị tính quy đổi', N'0');
GO
-- Document counters (schema maCongTo).
IF NOT EXISTS (SELECT 1 FROM dbo.sys_CongTo WHERE MaCongTo = N'HDBH')
    INSERT INTO dbo.sys_CongTo (MaCongTo, TienTo, SoDVCS, SoCongTo) VALUES (N'HDBH', N'HDBH', 0, 0);
GO
-- Lists: document statuses, CRM task statuses.
IF NOT EXISTS (SELECT 1 FROM dbo.sys_List WHERE ListType = N'cboTrangThaiCT')
BEGIN
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiCT', N'Moi', N'Mới', 1, N'#2196f3', 0, 0, 1);
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiCT', N'Duyet', N'Đã duyệt', 2, N'#4caf50', 0, 1, 0);
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiCT', N'Dong', N'Đã đóng', 3, N'#9e9e9e', 0, 0, 0);
END
GO
IF NOT EXISTS (SELECT 1 FROM dbo.sys_List WHERE ListType = N'cboTrangThaiPBCV')
BEGIN
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiPBCV', N'Moi', N'Mới', 1, N'#3f51b5', 0, 0, 1);
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiPBCV', N'InProgress', N'Đang làm', 2, N'#03a9f4', 0, 0, 0);
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiPBCV', N'HoanThanh', N'Hoàn thành', 3, N'#4caf50', 0, 0, 0);
    INSERT INTO dbo.sys_List (ListType, ListCode, ListName, SapXep, MaMau, MultiSelect, GhiSo, MacDinh) VALUES (N'cboTrangThaiPBCV', N'Cancelled', N'Hủy', 4, N'#f44336', 0, 0, 0);
END
GO
-- Default lookups the sales and POS screens pick up: unit, warehouse, wholesale and retail price lists,
-- walk-in customer, payment methods.
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_DonViTinh WHERE MaDVT = N'CAI')
    INSERT INTO dbo.S00T_DonViTinh (MaDVT, TenDVT, Huy) VALUES (N'CAI', N'Cái', 0);
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_DMKho WHERE MaKho = N'KHO1')
    INSERT INTO dbo.S00T_DMKho (MaKho, TenKho_V, KhoMacDinh, Huy) VALUES (N'KHO1', N'Kho chính', 1, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = N'BGSI')
    INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, MaBGMacDinh, SuDung, Huy) VALUES (N'BGSI', N'Giá bán sỉ', 0, 1, 1, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_DMGiaBan_Info WHERE MaBG = N'BGLE')
    INSERT INTO dbo.S00T_DMGiaBan_Info (MaBG, TenBG_V, LoaiBG, MaBGMacDinh, SuDung, Huy) VALUES (N'BGLE', N'Giá bán lẻ', 1, 1, 1, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_KhachHang WHERE MaKH = N'KhachLe')
    INSERT INTO dbo.S00T_KhachHang (MaKH, TenKH_V, IsNV, Huy) VALUES (N'KhachLe', N'Khách lẻ', 0, 0);
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HinhThucTT WHERE Ma = N'TM')
    INSERT INTO dbo.S00T_HinhThucTT (Ma, Ten_V) VALUES (N'TM', N'Tiền mặt');
IF NOT EXISTS (SELECT 1 FROM dbo.S00T_HinhThucTT WHERE Ma = N'CK')
    INSERT INTO dbo.S00T_HinhThucTT (Ma, Ten_V) VALUES (N'CK', N'Chuyển khoản');
GO
