using System.Linq;
using System.Linq.Expressions;
using System.Data;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Localization;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sydara.Schema;

/// <summary>
/// Loads embedded JSON schemas and holds entity/folder/path lookup maps.
/// Component types are resolved from the <c>Sydara.Shared</c> assembly when it is available.
/// </summary>
public sealed class SchemaProvider : IEntitySchemaProvider
{
    /// <summary>
    /// Keys in every cache compare without case, so "Category" and "category" hit the same entry.
    /// </summary>
    private static readonly StringComparer SchemaCacheKeyComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Explicit interface member; it only forwards, so lookups through the interface also trigger
    /// lazy initialization.
    /// </summary>
    Task<EntitySchema> IEntitySchemaProvider.GetAsync(string entityKey, CancellationToken cancellationToken) =>
        GetEntitySchemaAsync(entityKey, cancellationToken);

    private ILogger<SchemaProvider> _log;
    private NavMenuProvider _navMenu;
    private SchemaLoader _schemaLoader;
    private readonly Dictionary<string, EntitySchema> _entityCache;
    /// <summary>
    /// Folder segment to the set of entity keys registered under it; a key appears once per folder
    /// even if registered twice.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _folderCache;   // "folder" name. Each EnityKey is unique
    /// <summary>
    /// Keyed by resource path without ".json" and with '/' separators, so a schema whose entity key
    /// lost a duplicate check can still be reached by its path.
    /// </summary>
    private readonly Dictionary<string, EntitySchema> _pathCache;        // "parentfolder/folder/EntityKey" is unique too. Hence, I can use it for finding the schema very fast.
    private Assembly? _sharedComponentsAssembly;
    private readonly object _sharedAssemblyGate;
    private readonly object _gate;
    private readonly object _initTaskGate;
    private Task? _initTask;
    private bool _loaded;

    public SchemaProvider(ILogger<SchemaProvider> log, NavMenuProvider navMenu, SchemaLoader schemaLoader)
    {
        _log = log;
        _navMenu = navMenu;
        _schemaLoader = schemaLoader;
        _entityCache = new Dictionary<string, EntitySchema>(SchemaCacheKeyComparer);
        _folderCache = new Dictionary<string, HashSet<string>>(SchemaCacheKeyComparer);
        _pathCache = new Dictionary<string, EntitySchema>(SchemaCacheKeyComparer);
        _sharedAssemblyGate = new object();
        _gate = new object();
        _initTaskGate = new object();
    }

    /// <summary>
    /// Loads embedded schema resources. Safe to call once per process; subsequent calls are no-ops after
    /// <see cref="_loaded"/> is set. Blocks the calling thread until all embedded .json files are registered.
    /// </summary>
    public void Initialize()
    {
        // Initialize can be reached from several threads (direct calls, Task.Run, the sync
        // getters); the lock makes loading run at most once.
        lock (_gate)
        {
            if (_loaded)
            {
                return;
            }

            // The loader calls back into RegisterEmbeddedEntitySchema, so the caches are filled
            // while this lock is held.
            if (!_schemaLoader.LoadEmbeddedResources(this, _navMenu))
            {
                _log.LogWarning("No embedded schemas found in assembly {Assembly}; nav and entity metadata will use defaults.", typeof(SchemaProvider).Assembly.GetName().Name);
            }

            // Set even when nothing loaded, so a missing resource set is not retried on every
            // call.
            _loaded = true;
        }
    }

    /// <summary>
    /// Number of distinct entity schemas currently registered (unique <see cref="EntitySchema.EntityKey"/>).
    /// Used by host setup for lightweight logging; best read after <see cref="InitializeAsync"/> or <see cref="Initialize"/> has completed.
    /// </summary>
    internal int EntityCount => _entityCache.Count;

    /// <summary>
    /// Order matters: the file key must be applied before component types are resolved by key and
    /// before registration stores the schema under it.
    /// </summary>
    internal void RegisterEmbeddedEntitySchema(
string folderSegment,
string relativePath,
EntitySchema entitySchema,
string entityFileKey)
    {
        ApplyFileEntityKey(entitySchema, entityFileKey, $"embedded://{relativePath}");
        TryAssignResolvedComponentTypes(entitySchema);
        entitySchema.Validate();
        RegisterSchema(folderSegment, relativePath, entitySchema);
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default) =>
        EnsureInitializedAsync(cancellationToken);

    public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // Lock-free fast path; _loaded is only ever set to true, so a stale false just falls
        // through to the lock.
        if (_loaded)
        {
            return Task.CompletedTask;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Separate from _gate so awaiting callers never block behind the load itself, only behind
        // creating the task.
        lock (_initTaskGate)
        {
            if (_loaded)
            {
                return Task.CompletedTask;
            }

            // Every concurrent caller gets the same task. If that task faults or is cancelled it
            // is replaced by a new one on the next call.
            if (_initTask is null || _initTask.IsFaulted || _initTask.IsCanceled)
            {
                _initTask = Task.Run(Initialize, cancellationToken);
            }
            return _initTask;
        }
    }

    public async Task<EntitySchema> GetEntitySchemaAsync(string entityKey, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var key = NormalizeKey(entityKey);

        // Entity keys are tried before path keys; a path such as "folder/key" only matches in the
        // second map.
        if (_entityCache.TryGetValue(key, out var entity))
        {
            // Enhance runs on every lookup of the shared cached instance, not once per schema.
            entity.Enhance(_log);
            return entity;
        }
        if (_pathCache.TryGetValue(key, out var path))
        {
            path.Enhance(_log);
            return path;
        }
        // Unknown keys throw rather than returning null.
        throw new KeyNotFoundException($"Unknown entity key '{entityKey}'.");
    }

    private void ThrowIfNotInitialized()
    {
        if (!_loaded)
        {
            throw new InvalidOperationException(
                "SchemaProvider must be initialized (e.g. await EnsureInitializedAsync()) before resolving schemas.");
        }
    }

    public IReadOnlyList<string> GetAllEntityKeys()
    {
        // Synchronous callers block here on first use instead of awaiting.
        if (!_loaded)
        {
            Initialize();
        }

        ThrowIfNotInitialized();
        return _entityCache.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Resolves a list-folder key (for example <c>material_planning</c> or <c>category</c>) to the
    /// schemas configured to live in that sidebar folder. The enumeration is the canonical
    /// Folder to Entities inverse index: it gives the host every schema whose <see cref="EntitySchema.Folder"/>
    /// shortname matches the normalized folder segment passed in.
    /// </summary>
    public IReadOnlyList<string> GetEntityKeysInFolder(string folderSegment)
    {
        if (!_loaded)
        {
            Initialize();
        }

        ThrowIfNotInitialized();
        // Null, blank or whitespace folder names return an empty list rather than throwing.
        var normalized = (folderSegment ?? "").Trim().Replace('\\', '/');
        if (normalized.Length == 0 || !_folderCache.TryGetValue(normalized, out var keys))
        {
            return Array.Empty<string>();
        }

        return keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private Assembly? GetOrLoadSharedComponentsAssembly()
    {
        lock (_sharedAssemblyGate)
        {
            if (_sharedComponentsAssembly is not null)
            {
                return _sharedComponentsAssembly;
            }

            // Reuses an already loaded copy before asking the loader, so the assembly is not
            // loaded twice under the same name.
            _sharedComponentsAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                a => string.Equals(a.GetName().Name, "Sydara.Shared", StringComparison.OrdinalIgnoreCase));

            if (_sharedComponentsAssembly is null)
            {
                try
                {
                    // A failed load is not remembered; each later call under the lock tries again.
                    _sharedComponentsAssembly = Assembly.Load("Sydara.Shared");
                }
                catch (Exception ex)
                {
                    _log.LogDebug(
                        ex,
                        "Could not load Sydara.Shared; {EditViewField}, {ViewField}, and {ImportField} will be null until the assembly is available.",
                        nameof(EntitySchema.EditViewType),
                        nameof(EntitySchema.ViewType),
                        nameof(EntitySchema.ImportDialogType));
                }
            }

            return _sharedComponentsAssembly;
        }
    }

    private void TryAssignResolvedComponentTypes(EntitySchema schema)
    {
        var asm = GetOrLoadSharedComponentsAssembly();
        if (asm is null)
        {
            return;
        }

        AssignResolvedComponentTypesRecursive(schema, asm);
    }

    private static void AssignResolvedComponentTypesRecursive(EntitySchema schema, Assembly asm)
    {
        // Schemas without a key keep whatever component types they already had.
        if (!string.IsNullOrWhiteSpace(schema.EntityKey))
        {
            schema.EditViewType = EntityEditViewTypeResolver.TryResolve(schema.EntityKey, asm);
            schema.ViewType = EntityViewTypeResolver.TryResolve(schema.EntityKey, asm);
            schema.ImportDialogType = EntityImportDialogTypeResolver.TryResolve(schema.EntityKey, asm);
        }

    }

    private static string NormalizeKey(string key)
    {
        // Throws on a null key. Backslashes become '/' so Windows-style paths match the path
        // cache.
        return key.Replace('\\', '/').Trim();
    }

    private void RegisterSchema(string folder, string relativePath, EntitySchema schema)
    {
        // First registration wins for the entity key; a later different schema with the same key
        // is logged but still added to the folder and path maps below.
        if (_entityCache.TryGetValue(schema.EntityKey, out var existing) && !ReferenceEquals(existing, schema))
        {
            var folderQualifiedKey = string.IsNullOrWhiteSpace(folder) ? schema.EntityKey : $"{folder}/{schema.EntityKey}";
            _log.LogWarning(
                "Duplicate schema entity key '{EntityKey}' detected (resource {RelativePath}); keeping first instance. Path key '{FolderQualifiedKey}' resolves this file.",
                schema.EntityKey,
                relativePath,
                folderQualifiedKey);
        }
        else
        {
            _entityCache[schema.EntityKey] = schema;
        }

        if (!string.IsNullOrWhiteSpace(folder))
        {
            if (!_folderCache.TryGetValue(folder, out var keys))
            {
                keys = new HashSet<string>(SchemaCacheKeyComparer);
                _folderCache[folder] = keys;
            }

            keys.Add(schema.EntityKey);
        }

        // Example: "strategy/status.json" becomes "strategy/status"; other extensions are dropped
        // through Path.ChangeExtension.
        var folderQualified = relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? relativePath[..^".json".Length]
            : Path.ChangeExtension(relativePath, null) ?? relativePath;
        folderQualified = folderQualified.Replace('\\', '/');

        // Later schemas at the same path overwrite earlier ones, unlike the entity cache.
        _pathCache[folderQualified] = schema;
    }

    /// <summary>
    /// Authoritative entity key is the JSON filename (relative path without extension).
    /// Path-qualified with '/' (e.g. strategy/status). Any value in the JSON is ignored for identity.
    /// </summary>
    private void ApplyFileEntityKey(EntitySchema schema, string fileEntityKey, string absolutePath)
    {
        if (!string.IsNullOrWhiteSpace(schema.EntityKey) &&
            !string.Equals(schema.EntityKey, fileEntityKey, StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(
                "Schema file {Path}: JSON entityKey '{JsonKey}' ignored; using file name '{FileKey}'.",
                absolutePath,
                schema.EntityKey,
                fileEntityKey);
        }

        // Assigned even when equal ignoring case, so the stored key always takes the file name's
        // casing.
        schema.EntityKey = fileEntityKey;
    }

    public IReadOnlyList<NavMenuGroupView> GetBaseNavMenuGroups()
    {
        if (!_loaded)
        {
            Initialize();
        }

        ThrowIfNotInitialized();
        return _navMenu.GetNavMenuGroups(_entityCache, _pathCache, _folderCache);
    }
}
