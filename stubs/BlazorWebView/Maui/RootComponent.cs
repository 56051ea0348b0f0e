// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui.RootComponent (package not served here).
namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}

/// <summary>
/// Unlike MAUI's collection, this one carries no JSComponents store.
/// </summary>
public class RootComponentsCollection : System.Collections.ObjectModel.ObservableCollection<RootComponent>
{
}
