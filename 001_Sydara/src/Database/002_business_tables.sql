-- Business tables: catalogs (S00T_*), documents (S04T_*, S05T_*, S07T_*), ledgers (S10T_*), CRM, company.
-- Columns are the ones the code reads and writes. Huy = soft-delete flag.
IF OBJECT_ID(N'dbo.CompanyInfo', N'U') IS NULL
CREATE TABLE dbo.CompanyInfo (
    ID int NOT NULL PRIMARY KEY,
    Company nvarchar(255) NULL,
    Address nvarchar(500) NULL,
    Email nvarchar(255) NULL,
    Tel nvarchar(100) NULL,
    MST nvarchar(50) NULL,
    SoTKNH nvarchar(100) NULL,
    TenNganHang nvarchar(255) NULL,
    Logo varbinary(max) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_HeThong', N'U') IS NULL
CREATE TABLE dbo.S00T_HeThong (
    MaTS nvarchar(100) NOT NULL PRIMARY KEY,
    TenTS nvarchar(255) NULL,
    GiaTri nvarchar(max) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_DonViTinh', N'U') IS NULL
CREATE TABLE dbo.S00T_DonViTinh (
    MaDVT nvarchar(50) NOT NULL PRIMARY KEY,
    TenDVT nvarchar(255) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_NhomHang', N'U') IS NULL
CREATE TABLE dbo.S00T_NhomHang (
    MaNhom nvarchar(50) NOT NULL PRIMARY KEY,
    TenNhom_V nvarchar(255) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_NhomKH', N'U') IS NULL
CREATE TABLE dbo.S00T_NhomKH (
    MaNhom nvarchar(50) NOT NULL PRIMARY KEY,
    TenNhom_V nvarchar(255) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_HangHoa', N'U') IS NULL
CREATE TABLE dbo.S00T_HangHoa (
    MaHang nvarchar(50) NOT NULL PRIMARY KEY,
    MaHang2 nvarchar(100) NULL,
    TenHang_V nvarchar(255) NULL,
    DVT nvarchar(50) NULL,
    NhomHang nvarchar(50) NULL,
    ItemImage nvarchar(500) NULL,
    MoHinhGia int NULL DEFAULT 0,
    MaDVTCW nvarchar(50) NULL,
    HSQDCW float NULL,
    IsVatTu bit NULL DEFAULT 0,
    IsNVL bit NULL DEFAULT 0,
    IsMaVo bit NULL DEFAULT 0,
    LoaiHH int NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_HangHoa_DVT', N'U') IS NULL
CREATE TABLE dbo.S00T_HangHoa_DVT (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MaHang nvarchar(50) NOT NULL,
    MaDVT nvarchar(50) NOT NULL,
    DienGiai nvarchar(255) NULL,
    HeSoQD decimal(18,4) NULL,
    CoBan bit NULL DEFAULT 0,
    Ban bit NULL DEFAULT 0,
    Mua bit NULL DEFAULT 0,
    MaBienThe nvarchar(50) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_HangHoa_Detail', N'U') IS NULL
CREATE TABLE dbo.S00T_HangHoa_Detail (
    MaBienThe nvarchar(50) NOT NULL,
    MaHang nvarchar(50) NOT NULL,
    MauSac nvarchar(50) NULL,
    [Size] nvarchar(50) NULL,
    ChieuDai nvarchar(50) NULL,
    ChieuRong nvarchar(50) NULL,
    KichThuoc nvarchar(50) NULL,
    TrongLuong nvarchar(50) NULL,
    ChieuDay float NULL,
    MaDVT nvarchar(50) NULL,
    CongThuc nvarchar(max) NULL,
    PRIMARY KEY (MaBienThe, MaHang)
);
GO
IF OBJECT_ID(N'dbo.S00T_MauSac', N'U') IS NULL
CREATE TABLE dbo.S00T_MauSac (
    MaMau nvarchar(50) NOT NULL PRIMARY KEY,
    TenMau nvarchar(255) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_Size', N'U') IS NULL
CREATE TABLE dbo.S00T_Size (
    MaSize nvarchar(50) NOT NULL PRIMARY KEY,
    TenSize nvarchar(255) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_DMGiaBan_Info', N'U') IS NULL
CREATE TABLE dbo.S00T_DMGiaBan_Info (
    MaBG nvarchar(50) NOT NULL PRIMARY KEY,
    TenBG_V nvarchar(255) NULL,
    LoaiBG int NOT NULL DEFAULT 0,
    MaBGMacDinh bit NULL DEFAULT 0,
    SuDung bit NULL DEFAULT 1,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_DMGiaBan_Item', N'U') IS NULL
CREATE TABLE dbo.S00T_DMGiaBan_Item (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MaBG nvarchar(50) NOT NULL,
    MaHang nvarchar(50) NOT NULL,
    MaHangPrimary nvarchar(50) NULL,
    MaDVT nvarchar(50) NULL,
    Gia1 float NULL,
    Gia2 float NULL,
    Gia3 float NULL,
    Gia4 float NULL,
    Gia5 float NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_DMKho', N'U') IS NULL
CREATE TABLE dbo.S00T_DMKho (
    MaKho nvarchar(50) NOT NULL PRIMARY KEY,
    TenKho_V nvarchar(255) NULL,
    KhoMacDinh bit NULL DEFAULT 0,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_KhachHang', N'U') IS NULL
CREATE TABLE dbo.S00T_KhachHang (
    MaKH nvarchar(50) NOT NULL PRIMARY KEY,
    TenKH_V nvarchar(255) NULL,
    DienThoai nvarchar(100) NULL,
    DiaChi nvarchar(500) NULL,
    MaBG nvarchar(50) NULL,
    NhomKH nvarchar(50) NULL,
    SinhNhat datetime NULL,
    IsNV bit NULL DEFAULT 0,
    NgayTao datetime NULL DEFAULT GETDATE(),
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_HinhThucTT', N'U') IS NULL
CREATE TABLE dbo.S00T_HinhThucTT (
    Ma nvarchar(50) NOT NULL PRIMARY KEY,
    Ten_V nvarchar(255) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_LoaiCN', N'U') IS NULL
CREATE TABLE dbo.S00T_LoaiCN (
    Ma nvarchar(50) NOT NULL PRIMARY KEY,
    Ten_V nvarchar(255) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_LoaiPhieuThuChi', N'U') IS NULL
CREATE TABLE dbo.S00T_LoaiPhieuThuChi (
    Ma nvarchar(50) NOT NULL PRIMARY KEY,
    Ten_V nvarchar(255) NULL,
    Loai nvarchar(10) NULL
);
GO
IF OBJECT_ID(N'dbo.S00T_BoPhan', N'U') IS NULL
CREATE TABLE dbo.S00T_BoPhan (
    MaBoPhan nvarchar(50) NOT NULL PRIMARY KEY,
    TenBoPhan_V nvarchar(255) NULL,
    LoaiBP nvarchar(50) NULL,
    BPCha nvarchar(50) NULL,
    Field1 nvarchar(255) NULL,
    Stop bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_ChiPhi', N'U') IS NULL
CREATE TABLE dbo.S00T_ChiPhi (
    MaPhi nvarchar(50) NOT NULL PRIMARY KEY,
    TenPhi_V nvarchar(255) NULL,
    LoaiPhi nvarchar(50) NULL,
    NhomPhi nvarchar(50) NULL,
    TienPhi decimal(18,2) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S00T_ThueSuat', N'U') IS NULL
CREATE TABLE dbo.S00T_ThueSuat (
    MaThue nvarchar(50) NOT NULL PRIMARY KEY,
    TenThue_V nvarchar(255) NULL,
    TenThue_E nvarchar(255) NULL,
    GiaTri decimal(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.S04T_HOADONBAN_INFO', N'U') IS NULL
CREATE TABLE dbo.S04T_HOADONBAN_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    NgayLap datetime NULL,
    NgayHT datetime NULL DEFAULT GETDATE(),
    MaKH nvarchar(50) NULL,
    TenKH nvarchar(255) NULL,
    MaKho nvarchar(50) NULL,
    MaBG nvarchar(50) NULL,
    MaTheVip nvarchar(50) NULL,
    DienThoai nvarchar(50) NULL,
    DiaChi nvarchar(500) NULL,
    TrangThaiCT nvarchar(50) NULL,
    TienHang decimal(18,2) NULL,
    CK decimal(18,4) NULL,
    TienCK decimal(18,2) NULL,
    TienCKMaster decimal(18,2) NULL,
    TienThue decimal(18,2) NULL,
    NoCu decimal(18,2) NULL,
    TongTien decimal(18,2) NULL,
    GhiChu nvarchar(max) NULL,
    MaNVLap nvarchar(50) NULL,
    MaCNBP nvarchar(50) NULL,
    SiLe bit NULL DEFAULT 0,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S04T_HOADONBAN_ITEM', N'U') IS NULL
CREATE TABLE dbo.S04T_HOADONBAN_ITEM (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    MaHang nvarchar(50) NULL,
    MaBienThe nvarchar(50) NULL,
    TenHang2 nvarchar(255) NULL,
    MaDVT nvarchar(50) NULL,
    MaKho nvarchar(50) NULL,
    SoLuong float NULL,
    GiaBan decimal(18,4) NULL,
    TienHang decimal(18,2) NULL,
    CK decimal(18,4) NULL,
    TienCK decimal(18,2) NULL,
    CK2 decimal(18,4) NULL,
    TienCK2 decimal(18,2) NULL,
    STCK decimal(18,2) NULL,
    GiaTruoc decimal(18,4) NULL,
    KhuyenMai bit NULL,
    LoaiGC nvarchar(50) NULL,
    Field3 nvarchar(255) NULL,
    TyLeVAT decimal(18,4) NULL,
    TienVAT decimal(18,2) NULL,
    ThanhTien decimal(18,2) NULL,
    GhiChu nvarchar(500) NULL,
    RowOrder int NULL
);
GO
IF OBJECT_ID(N'dbo.S04T_DonDatHangBan_INFO', N'U') IS NULL
CREATE TABLE dbo.S04T_DonDatHangBan_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    NgayLap datetime NULL,
    MaKH nvarchar(50) NULL,
    TenHD nvarchar(255) NULL,
    TrangThaiCT nvarchar(50) NULL,
    TongTien decimal(18,2) NULL,
    ID1Ref nvarchar(max) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S04T_DonDatHangBan_ITEM', N'U') IS NULL
CREATE TABLE dbo.S04T_DonDatHangBan_ITEM (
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
IF OBJECT_ID(N'dbo.S03T_DonDatHangMua_INFO', N'U') IS NULL
CREATE TABLE dbo.S03T_DonDatHangMua_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    NgayLap datetime NULL,
    MaKH nvarchar(50) NULL,
    TrangThaiCT nvarchar(50) NULL,
    TongTien decimal(18,2) NULL,
    UserCapNhat nvarchar(100) NULL,
    NgayCapNhat datetime NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S04T_PhieuTraHangKH_INFO', N'U') IS NULL
CREATE TABLE dbo.S04T_PhieuTraHangKH_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    NgayLap datetime NULL,
    NgayHT datetime NULL,
    MaKH nvarchar(50) NULL,
    TienThue decimal(18,2) NULL,
    CK decimal(18,4) NULL,
    TienCK decimal(18,2) NULL,
    TienHang decimal(18,2) NULL,
    TongTien decimal(18,2) NULL,
    MaTheVip nvarchar(50) NULL,
    KhoaSo bit NULL DEFAULT 0,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S05T_ThuChiTien', N'U') IS NULL
CREATE TABLE dbo.S05T_ThuChiTien (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    NgayLap datetime NULL,
    MaKH nvarchar(50) NULL,
    ThuChi nvarchar(10) NULL,
    TongThanhToan decimal(18,2) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S07T_LoaiTheVip', N'U') IS NULL
CREATE TABLE dbo.S07T_LoaiTheVip (
    MaLoaiThe nvarchar(50) NOT NULL PRIMARY KEY,
    TenLoaiThe_V nvarchar(255) NULL,
    DiemQuyDoiMD float NULL,
    HeSoQuyDoiTien float NULL
);
GO
IF OBJECT_ID(N'dbo.S07T_TheVip', N'U') IS NULL
CREATE TABLE dbo.S07T_TheVip (
    MaThe nvarchar(50) NOT NULL PRIMARY KEY,
    MaThe2 nvarchar(50) NULL,
    TenThe_V nvarchar(255) NULL,
    TenThe_E nvarchar(255) NULL,
    LoaiThe nvarchar(50) NULL,
    TenKH nvarchar(255) NULL,
    DiaChi nvarchar(500) NULL,
    DienThoai nvarchar(100) NULL,
    SinhNhat datetime NULL,
    NgayPhatHanh datetime NULL,
    NgayHetHan datetime NULL,
    MucChietKhau float NULL,
    DoanhSoTichLuy float NULL,
    HeSoQuyDoiDiem float NULL,
    HeSoQuyDoiDiem_SoDiem float NULL,
    DiemTichLuy float NULL,
    HeSoQuyDoiTien float NULL,
    HeSoQuyDoiTien_SoTien float NULL,
    TienTichLuy float NULL,
    DiemDaSuDung float NULL,
    TienDaSuDung float NULL,
    DiemConLai float NULL,
    TienConLai float NULL,
    SoDiemMacDinh float NULL,
    SoTienMacDinh float NULL,
    DiemQuyDoiMD float NULL,
    SuDung bit NULL DEFAULT 1,
    GhiChu nvarchar(max) NULL,
    NgayTao datetime NULL DEFAULT GETDATE(),
    Field1 nvarchar(255) NULL,
    Field2 nvarchar(255) NULL,
    Field3 nvarchar(255) NULL,
    Field4 nvarchar(255) NULL,
    Field5 nvarchar(255) NULL
);
GO
IF OBJECT_ID(N'dbo.S07T_KhaiBaoMucChietKhau', N'U') IS NULL
CREATE TABLE dbo.S07T_KhaiBaoMucChietKhau (
    MaCK nvarchar(50) NOT NULL PRIMARY KEY,
    MaLoaiThe nvarchar(50) NULL,
    TuGiaTri float NULL,
    DenGiaTri float NULL,
    ChietKhau decimal(18,4) NULL
);
GO
-- Promotion programs read by S07F_LayChuongTrinhKM and the S07S_* discount procedures.
-- LoaiKMai: KMHoaDon (invoice discount by amount band), KMMaHang (item price/discount), KMTangHang (gift items).
IF OBJECT_ID(N'dbo.S07T_ChuongTrinhKM_INFO', N'U') IS NULL
CREATE TABLE dbo.S07T_ChuongTrinhKM_INFO (
    ID1 nvarchar(50) NOT NULL PRIMARY KEY,
    ID2 nvarchar(50) NULL,
    TenKM_V nvarchar(255) NULL,
    LoaiKMai nvarchar(20) NOT NULL,
    TuNgay datetime NULL,
    DenNgay datetime NULL,
    MaKH nvarchar(50) NULL,
    Huy bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.S07T_ChuongTrinhKM_ITEM', N'U') IS NULL
CREATE TABLE dbo.S07T_ChuongTrinhKM_ITEM (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    NhomKM int NULL,
    MaHang nvarchar(50) NULL,
    TenHang nvarchar(255) NULL,
    MaDVT nvarchar(50) NULL,
    SoLuong float NULL,
    TuGiaTri float NULL,
    DenGiaTri float NULL,
    GiaBan decimal(18,4) NULL,
    CK decimal(18,4) NULL,
    TienCK decimal(18,2) NULL,
    STCK bit NULL DEFAULT 0,
    KMai bit NULL DEFAULT 0,
    ApDungPhanDoan bit NULL DEFAULT 0,
    UpdateGia bit NULL DEFAULT 0,
    UpdateCK bit NULL DEFAULT 0,
    LoaiGC nvarchar(50) NULL,
    ColApDungGT nvarchar(50) NULL
);
GO
IF OBJECT_ID(N'dbo.S10T_CongNoCT_PhaiThu', N'U') IS NULL
CREATE TABLE dbo.S10T_CongNoCT_PhaiThu (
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
IF OBJECT_ID(N'dbo.S10T_SoHangHoa', N'U') IS NULL
CREATE TABLE dbo.S10T_SoHangHoa (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    ID2 nvarchar(50) NULL,
    LoaiPhieu nvarchar(50) NULL,
    LoaiCT nvarchar(20) NULL,
    NgayLap datetime NULL,
    MaKH nvarchar(50) NULL,
    MaKho nvarchar(50) NULL,
    MaHang nvarchar(50) NULL,
    MaBienThe nvarchar(50) NULL,
    DVT nvarchar(50) NULL,
    SLNhap float NULL,
    SLXuat float NULL,
    SoLuong float NULL,
    Gia decimal(18,4) NULL,
    DonGia decimal(18,4) NULL,
    TienHang decimal(18,2) NULL
);
GO
IF OBJECT_ID(N'dbo.S10T_SoTongHop', N'U') IS NULL
CREATE TABLE dbo.S10T_SoTongHop (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(50) NOT NULL,
    MaKH nvarchar(50) NULL,
    NgayLap datetime NULL,
    NguoiNop nvarchar(255) NULL,
    HinhThucTT nvarchar(50) NULL,
    DienGiai nvarchar(500) NULL,
    SoPhieu nvarchar(50) NULL,
    LoaiPhieu nvarchar(50) NULL,
    LoaiCT nvarchar(20) NULL,
    TienHangPhaiThu decimal(18,2) NULL
);
GO
IF OBJECT_ID(N'dbo.CRM_PhanBoCongViec', N'U') IS NULL
CREATE TABLE dbo.CRM_PhanBoCongViec (
    RowID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TenCongViec nvarchar(500) NULL,
    MaNVPhuTrach nvarchar(50) NULL,
    TenNVPhuTrach nvarchar(255) NULL,
    TrangThai nvarchar(50) NULL,
    NgayThucHien datetime NULL,
    NgayHoanThanh datetime NULL,
    NgayChungTu datetime NULL,
    GhiChu nvarchar(max) NULL,
    NguoiTao nvarchar(100) NULL,
    NgayTao datetime NULL DEFAULT GETDATE(),
    UserCapNhat nvarchar(100) NULL,
    NgayCapNhat datetime NULL
);
GO
IF OBJECT_ID(N'dbo.crm_survey', N'U') IS NULL
CREATE TABLE dbo.crm_survey (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    title nvarchar(500) NULL
);
GO
IF OBJECT_ID(N'dbo.crm_survey_definition', N'U') IS NULL
CREATE TABLE dbo.crm_survey_definition (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    survey_id bigint NOT NULL,
    field nvarchar(200) NULL,
    title nvarchar(500) NULL,
    field_type nvarchar(50) NULL,
    input_type nvarchar(50) NULL,
    display_order int NULL,
    setting nvarchar(max) NULL
);
GO
IF OBJECT_ID(N'dbo.crm_survey_request', N'U') IS NULL
CREATE TABLE dbo.crm_survey_request (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    survey_id bigint NOT NULL,
    agent nvarchar(400) NULL,
    created_at datetime NULL DEFAULT GETDATE(),
    created_by nvarchar(100) NULL,
    updated_at datetime NULL,
    updated_by nvarchar(100) NULL
);
GO
IF OBJECT_ID(N'dbo.crm_survey_request_item', N'U') IS NULL
CREATE TABLE dbo.crm_survey_request_item (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    request_id bigint NOT NULL,
    survey_id bigint NOT NULL,
    field_id bigint NULL,
    answer nvarchar(max) NULL
);
GO
