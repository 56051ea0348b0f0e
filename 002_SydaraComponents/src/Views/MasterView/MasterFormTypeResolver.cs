/*
 * Decides whether a schema's edit view can serve as an inline master form: the view type is
 * returned only when it has public instance properties Schema, Model and IsCreate of matching
 * types, and null otherwise, including when the schema or its EditViewType is null.
 */
using System;
using System.Reflection;
using Sydara.Schema;

namespace Sydara.Components.Views.MasterView;

internal static class MasterFormTypeResolver
{
    public static Type? TryResolveInlineMasterFormType(EntitySchema? masterSchema)
        => TryResolveInlineMasterFormType(masterSchema?.EditViewType);

    public static Type? TryResolveInlineMasterFormType(Type? editViewType)
    {
        if (editViewType == null)
            return null;

        if (!HasMasterInlineFormParameters(editViewType))
            return null;

        return editViewType;
    }

    private static bool HasMasterInlineFormParameters(Type componentType)
    {
        var schemaProp = componentType.GetProperty("Schema", BindingFlags.Instance | BindingFlags.Public);
        var modelProp = componentType.GetProperty("Model", BindingFlags.Instance | BindingFlags.Public);
        var isCreateProp = componentType.GetProperty("IsCreate", BindingFlags.Instance | BindingFlags.Public);

        if (schemaProp == null || modelProp == null || isCreateProp == null)
            return false;

        // IsAssignableFrom accepts the named type or a subtype, so a property typed as a class
        // derived from EntitySchema or EntityRow passes, while a bool? IsCreate fails.
        if (!typeof(EntitySchema).IsAssignableFrom(schemaProp.PropertyType))
            return false;

        if (!typeof(EntityRow).IsAssignableFrom(modelProp.PropertyType))
            return false;

        if (!typeof(bool).IsAssignableFrom(isCreateProp.PropertyType))
            return false;

        return true;
    }
}
