namespace Sydara.Components.Shared;

/// <summary>
/// <see cref="EntityDialogDropdownEditorBase"/> descendant for attribute-kind dropdowns.
/// </summary>
public abstract class EntityDialogDropdownAttributesWrapperBase : EntityDialogDropdownEditorBase
{
    #region Constructor
    
    /// <summary>
    /// Protected so only derived components can be created; it adds no parameters to the base.
    /// </summary>
    protected EntityDialogDropdownAttributesWrapperBase() { }

    #endregion
}
