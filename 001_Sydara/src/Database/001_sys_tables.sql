-- System tables (sys_*): users, sessions, menus, grid layout, captions, lists, templates, e-mail.
-- Idempotent: every table is created only when missing. Applied by Sydara.Schema.MenuSchemaDbMigrator.
IF OBJECT_ID(N'dbo.sys_GroupUser', N'U') IS NULL
CREATE TABLE dbo.sys_GroupUser (
    GroupID int NOT NULL PRIMARY KEY,
    GroupName nvarchar(100) NOT NULL,
    GroupType int NULL
);
GO
IF OBJECT_ID(N'dbo.sys_User', N'U') IS NULL
CREATE TABLE dbo.sys_User (
    UserID nvarchar(50) NOT NULL PRIMARY KEY,
    UserName nvarchar(255) NULL,
    Password nvarchar(255) NULL,
    Salt nvarchar(255) NULL,
    EmpID nvarchar(50) NULL,
    MaCNBP nvarchar(50) NULL,
    GroupID int NULL
);
GO
IF OBJECT_ID(N'dbo.sys_AuthSessions', N'U') IS NULL
CREATE TABLE dbo.sys_AuthSessions (
    SessionId nvarchar(32) NOT NULL PRIMARY KEY,
    UserKey nvarchar(256) NOT NULL,
    UserId int NULL,
    Username nvarchar(256) NULL,
    DisplayName nvarchar(256) NULL,
    AuthType nvarchar(50) NULL,
    TokenId nvarchar(256) NULL,
    DatabaseName nvarchar(256) NULL,
    IpAddress nvarchar(128) NULL,
    UserAgent nvarchar(1024) NULL,
    CreatedAtUtc datetimeoffset NOT NULL,
    LastSeenAtUtc datetimeoffset NOT NULL,
    ExpiresAtUtc datetimeoffset NOT NULL,
    RevokedAtUtc datetimeoffset NULL
);
GO
IF OBJECT_ID(N'dbo.sys_MenuGroup', N'U') IS NULL
CREATE TABLE dbo.sys_MenuGroup (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GroupKey nvarchar(100) NOT NULL,
    Title nvarchar(255) NULL,
    DisplayOrder int NOT NULL DEFAULT 0,
    IsSystem bit NOT NULL DEFAULT 0,
    IsActive bit NULL DEFAULT 1
);
GO
IF OBJECT_ID(N'dbo.sys_MenuItem', N'U') IS NULL
CREATE TABLE dbo.sys_MenuItem (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MenuGroupID bigint NOT NULL,
    ParentMenuItemID bigint NULL,
    MenuLevel int NOT NULL DEFAULT 1,
    DisplayOrder int NOT NULL DEFAULT 0,
    IsCustom bit NOT NULL DEFAULT 0,
    MenuItemKey nvarchar(200) NULL,
    EntityKey nvarchar(200) NULL,
    Title nvarchar(255) NULL,
    MenuPath nvarchar(400) NULL,
    Href nvarchar(1000) NULL,
    Icon nvarchar(200) NULL,
    IsActive bit NULL DEFAULT 1
);
GO
IF OBJECT_ID(N'dbo.sys_MenuPermission', N'U') IS NULL
CREATE TABLE dbo.sys_MenuPermission (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PrincipalType nvarchar(20) NOT NULL,
    PrincipalID bigint NOT NULL,
    PermissionKey nvarchar(400) NOT NULL,
    MenuGroupKey nvarchar(100) NULL,
    MenuItemKey nvarchar(200) NULL,
    CanView bit NOT NULL DEFAULT 0,
    CanCreate bit NOT NULL DEFAULT 0,
    CanEdit bit NOT NULL DEFAULT 0,
    CanDelete bit NOT NULL DEFAULT 0,
    UpdatedBy nvarchar(100) NULL,
    UpdatedAgent nvarchar(400) NULL
);
GO
IF OBJECT_ID(N'dbo.sys_ModuleGrid', N'U') IS NULL
CREATE TABLE dbo.sys_ModuleGrid (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GridID bigint NOT NULL DEFAULT 0,
    ColName nvarchar(200) NULL,
    DisplayIndex int NULL,
    ColSize int NULL,
    Format nvarchar(100) NULL,
    CellColor nvarchar(50) NULL,
    Mask int NULL
);
GO
IF OBJECT_ID(N'dbo.sys_I18n', N'U') IS NULL
CREATE TABLE dbo.sys_I18n (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    I18nForm nvarchar(200) NOT NULL,
    I18nCode nvarchar(200) NOT NULL,
    I18nCaption nvarchar(500) NULL
);
GO
IF OBJECT_ID(N'dbo.sys_List', N'U') IS NULL
CREATE TABLE dbo.sys_List (
    RowID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ListType nvarchar(100) NOT NULL,
    ListCode nvarchar(255) NULL,
    ListName nvarchar(255) NULL,
    Note nvarchar(max) NULL,
    SapXep int NULL,
    Nhom nvarchar(200) NULL,
    MaMau nvarchar(50) NULL,
    MultiSelect bit NULL DEFAULT 0,
    GhiSo bit NULL DEFAULT 0,
    MacDinh bit NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.sys_Report', N'U') IS NULL
CREATE TABLE dbo.sys_Report (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LoaiBaoCao nvarchar(200) NOT NULL,
    FileReport nvarchar(400) NOT NULL,
    TenReport_V nvarchar(400) NULL,
    FileContent varbinary(max) NULL,
    Hash nvarchar(64) NULL,
    STT int NULL,
    UpdatedTime datetime NULL,
    UpdatedBy nvarchar(100) NULL,
    UpdatedAgent nvarchar(400) NULL
);
GO
-- Entity schemas saved from the menu/schema designer (SchemaMenuRepository), overlaying the embedded ones.
IF OBJECT_ID(N'dbo.sys_MenuSchema', N'U') IS NULL
CREATE TABLE dbo.sys_MenuSchema (
    EntityKey nvarchar(200) NOT NULL PRIMARY KEY,
    SchemaJson nvarchar(max) NULL,
    IsActive bit NULL,
    UpdatedBy nvarchar(100) NULL,
    UpdatedTime datetime NULL
);
GO
-- Files attached to documents (SysAttachmentService); Kind is AttachmentKind.
IF OBJECT_ID(N'dbo.sys_Attachment', N'U') IS NULL
CREATE TABLE dbo.sys_Attachment (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ID1 nvarchar(100) NOT NULL,
    Kind int NOT NULL,
    RelativePath nvarchar(1000) NOT NULL,
    CreatedDate datetime NULL DEFAULT GETDATE(),
    CreatedBy nvarchar(100) NULL
);
GO
IF OBJECT_ID(N'dbo.sys_Client', N'U') IS NULL
CREATE TABLE dbo.sys_Client (
    ClientID nvarchar(200) NOT NULL PRIMARY KEY,
    PublicKey nvarchar(max) NOT NULL DEFAULT N'',
    MenuFavorites nvarchar(max) NULL
);
GO
IF OBJECT_ID(N'dbo.sys_Notify', N'U') IS NULL
CREATE TABLE dbo.sys_Notify (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Topic bigint NULL,
    ID1 nvarchar(100) NULL,
    ID2 nvarchar(100) NULL,
    ActionType int NULL,
    Title nvarchar(500) NULL,
    CreatedUser nvarchar(100) NULL,
    CreatedTime datetime NULL,
    EventData nvarchar(max) NULL
);
GO
IF OBJECT_ID(N'dbo.sys_AuditLog', N'U') IS NULL
CREATE TABLE dbo.sys_AuditLog (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Id1 nvarchar(100) NULL,
    ChangeTime datetime NOT NULL DEFAULT GETDATE(),
    UserName nvarchar(100) NULL,
    Action nvarchar(50) NULL,
    Agent nvarchar(400) NULL,
    Changes nvarchar(max) NULL
);
GO
IF OBJECT_ID(N'dbo.sys_EmailSettings', N'U') IS NULL
CREATE TABLE dbo.sys_EmailSettings (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProfileKey nvarchar(100) NOT NULL,
    IsActive bit NOT NULL DEFAULT 1,
    SmtpHost nvarchar(255) NULL,
    SmtpPort int NULL,
    UseSsl bit NOT NULL DEFAULT 0,
    AuthMode nvarchar(50) NULL,
    SmtpUser nvarchar(255) NULL,
    SmtpPasswordEnc nvarchar(max) NULL,
    FromAddress nvarchar(255) NULL,
    FromName nvarchar(255) NULL,
    UpdatedTime datetime2 NULL DEFAULT SYSDATETIME()
);
GO
IF OBJECT_ID(N'dbo.sys_EmailNotificationRule', N'U') IS NULL
CREATE TABLE dbo.sys_EmailNotificationRule (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RuleName nvarchar(255) NULL,
    EntityKey nvarchar(200) NOT NULL,
    IsActive bit NOT NULL DEFAULT 1,
    FireOnInsert bit NOT NULL DEFAULT 0,
    FireOnUpdate bit NOT NULL DEFAULT 0,
    Priority int NOT NULL DEFAULT 0,
    ConditionJson nvarchar(max) NULL,
    EmailSettingMode nvarchar(20) NOT NULL DEFAULT N'System',
    ProfileKey nvarchar(100) NULL,
    SmtpHost nvarchar(255) NULL,
    SmtpPort int NULL,
    UseSsl bit NULL,
    AuthMode nvarchar(50) NULL,
    SmtpUser nvarchar(255) NULL,
    SmtpPasswordEnc nvarchar(max) NULL,
    FromAddress nvarchar(255) NULL,
    FromName nvarchar(255) NULL,
    ToAddresses nvarchar(max) NULL,
    CcAddresses nvarchar(max) NULL,
    BccAddresses nvarchar(max) NULL,
    Subject nvarchar(max) NULL,
    Body nvarchar(max) NULL,
    UpdatedTime datetime2 NULL DEFAULT SYSDATETIME()
);
GO
IF OBJECT_ID(N'dbo.sys_EmailOutbox', N'U') IS NULL
CREATE TABLE dbo.sys_EmailOutbox (
    Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RuleId bigint NULL,
    EntityKey nvarchar(200) NULL,
    PrimaryKeyValue nvarchar(200) NULL,
    Action nvarchar(20) NULL,
    EmailSettingMode nvarchar(20) NULL,
    ProfileKey nvarchar(100) NULL,
    ToAddresses nvarchar(max) NULL,
    CcAddresses nvarchar(max) NULL,
    BccAddresses nvarchar(max) NULL,
    Subject nvarchar(max) NULL,
    Body nvarchar(max) NULL,
    SmtpHost nvarchar(255) NULL,
    SmtpPort int NULL,
    UseSsl bit NULL,
    AuthMode nvarchar(50) NULL,
    SmtpUser nvarchar(255) NULL,
    SmtpPasswordEnc nvarchar(max) NULL,
    FromAddress nvarchar(255) NULL,
    FromName nvarchar(255) NULL,
    Status nvarchar(20) NOT NULL DEFAULT N'Pending',
    Attempts int NOT NULL DEFAULT 0,
    SentUtc datetime2 NULL,
    UpdatedUtc datetime2 NULL,
    LastError nvarchar(4000) NULL,
    SettingsSource nvarchar(50) NULL
);
GO
IF COL_LENGTH('dbo.sys_EmailOutbox', 'Attempts') IS NULL
ALTER TABLE dbo.sys_EmailOutbox ADD Attempts int NOT NULL DEFAULT 0;
GO
-- Document counters used by sys_GetMaDVCS / sys_GetCounter / sys_sTangDVCS / sys_sTangCongTo,
-- one row per counter key (schema "maCongTo").
IF OBJECT_ID(N'dbo.sys_CongTo', N'U') IS NULL
CREATE TABLE dbo.sys_CongTo (
    MaCongTo nvarchar(50) NOT NULL PRIMARY KEY,
    TienTo nvarchar(20) NOT NULL,
    SoDVCS int NOT NULL DEFAULT 0,
    SoCongTo int NOT NULL DEFAULT 0
);
GO
