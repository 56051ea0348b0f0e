/*
 * Three named string constants, usable as maTs arguments to IEntityRepository settings lookups.
 */
namespace Sydara.Settings;

public static class HeThongMaTs
{
    public const string ApTheoTyLeCkMaster = "ApTheoTyLeCKMaster";
    public const string CongNoHds = "CongNoHDS";
    public const string XDbKey = "X_Db_Key";
}
