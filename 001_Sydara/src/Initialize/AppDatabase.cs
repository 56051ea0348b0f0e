/*
 * Builds SQL Server connections for the application database. Each connection picks its server and
 * catalog from the current user's DataSource and InitialCatalog claims, an optional database
 * override, and base connection strings from an injected provider. AuthDatabase is separate and
 * serves one fixed AuthDb string from configuration. Every CreateConnection overload goes through
 * GetConnectionString, which reads the base strings and claims again on each call, because nothing
 * is cached in this class. Connections are returned unopened, and the caller opens and disposes
 * them.
 */
using System;
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Sydara.Initialize
{
  public class AppDatabase {
    private readonly IAppDbBaseConnectionProvider _baseConnections;
    private readonly ICurrentUserAccessor _currentUser;
    private readonly ILogger<AppDatabase> _log;

    public AppDatabase(
      IAppDbBaseConnectionProvider baseConnections,
      ICurrentUserAccessor currentUser,
      ILogger<AppDatabase> log) {
      _baseConnections = baseConnections;
      _currentUser = currentUser;
      _log = log;
    }

    /// <summary>
    /// "AppDb" here is only the log key. The database still comes from the claims or the base
    /// string.
    /// </summary>
    public SqlConnection CreateConnection() {
      return new SqlConnection(GetConnectionString("AppDb"));
    }

    public SqlConnection CreateConnection(string logKey) {
      return new SqlConnection(GetConnectionString(logKey));
    }

    /// <summary>
    /// A non-blank databaseName replaces the claim catalog but not the claim DataSource.
    /// </summary>
    public SqlConnection CreateConnection(string logKey, string databaseName) {
      return new SqlConnection(GetConnectionString(logKey, databaseName));
    }

    private string GetDefaultAppConnectionString() {
      // This throws when no base AppDb string exists, so every connection request fails without
      // one, even when the user carries both claims.
      var (baseApp, _) = _baseConnections.GetBaseConnectionStrings();

      // No base connections; resolve/validation should have happened earlier.
      if (string.IsNullOrWhiteSpace(baseApp)) {
        throw new InvalidOperationException(
          "Application database is not configured. Use /desktop/setup (desktop), set MauiAppDb profiles (MAUI), or set ConnectionStrings:AppDb in configuration.");
      }

      return baseApp;
    }

    private string GetMasterConnectionString() {
      var (app, master) = _baseConnections.GetBaseConnectionStrings();
      // Master falls back to the app string, so without MasterDb a selected database reuses the
      // app string's credentials.
      if (string.IsNullOrWhiteSpace(master)) master = app;
      if (string.IsNullOrWhiteSpace(master)) {
        // Keep old fallback behavior when not configured.
        return GetDefaultAppConnectionString();
      }

      return master;
    }

    /// <summary>
    /// Example: the base is "Server=S1;Database=App;User ID=u;Password=p", the claims are
    /// DataSource=S2 and InitialCatalog=Shop, and there is no override. The catalogs differ, so the
    /// master string (here equal to the base) is rebuilt with Data Source=S2 and Initial
    /// Catalog=Shop and keeps u and p.
    /// </summary>
    private string GetConnectionString(string logKey, string? databaseNameOverride = null) {
      var baseAppConnectionString = GetDefaultAppConnectionString();
      var baseMasterConnectionString = GetMasterConnectionString();
      var overrideDb = string.IsNullOrWhiteSpace(databaseNameOverride) ? null : databaseNameOverride.Trim();

      // Prefer claims when present.
      var selectedDataSource = _currentUser.User?.FindFirst("DataSource")?.Value;
      var selectedCatalog = overrideDb ?? _currentUser.User?.FindFirst("InitialCatalog")?.Value;

      // Both claims are needed to switch servers. With an override but no DataSource claim, the
      // override catalog is applied on the base server instead.
      if (string.IsNullOrWhiteSpace(selectedDataSource) || string.IsNullOrWhiteSpace(selectedCatalog)) {
        // Fallback: base connection string, with the override database if given.
        var builder = new SqlConnectionStringBuilder(baseAppConnectionString);
        if (!string.IsNullOrWhiteSpace(overrideDb)) builder.InitialCatalog = overrideDb;
        _log.LogDebug("{LogKey}: default database {Catalog} on {Source}", logKey, builder.InitialCatalog, builder.DataSource);
        return builder.ConnectionString;
      }

      // If base connection string already points at the selected DB, return as-is.
      var baseBuilder = new SqlConnectionStringBuilder(baseAppConnectionString);
      // Only the catalog is compared, case-insensitively. On a match the base string is returned
      // unchanged and the DataSource claim is not applied.
      var baseIsSameCatalog = string.Equals(baseBuilder.InitialCatalog, selectedCatalog, StringComparison.OrdinalIgnoreCase);
      if (baseIsSameCatalog) {
        _log.LogDebug("{LogKey}: explicit {Catalog}", logKey, baseBuilder.InitialCatalog);
        return baseAppConnectionString;
      }

      // Otherwise, build selection connection string from the master/base DB's credentials and DataSource.
      var selBuilder = new SqlConnectionStringBuilder(baseMasterConnectionString) {
        DataSource = selectedDataSource,
        InitialCatalog = selectedCatalog
      };

      // If password/User is not present, avoid forcing IntegratedSecurity=false incorrectly.
      if (!string.IsNullOrWhiteSpace(selBuilder.UserID) || !string.IsNullOrWhiteSpace(selBuilder.Password)) {
        selBuilder.IntegratedSecurity = false;
      }

      _log.LogDebug("{LogKey}: selected {Catalog} on {Source}", logKey, selBuilder.InitialCatalog, selBuilder.DataSource);
      return selBuilder.ConnectionString;
    }
  }

  /// <summary>
  /// Holds one connection string, resolved at construction. Only a null lookup throws, so an empty
  /// configured value is kept.
  /// </summary>
  public class AuthDatabase {
    private readonly string _connectionString;
    public AuthDatabase(IConfiguration config) {
      _connectionString = config.GetConnectionString("AuthDb")
        ?? config["ConnectionStrings:AuthDb"]
        ?? throw new InvalidOperationException("Connection string 'AuthDb' is not configured.");
    }
    public SqlConnection CreateConnection() {
      return new SqlConnection(_connectionString);
    }

    public string GetConnectionString() => _connectionString;
  }
}
