// Stand-in for the platform's element handlers (no MAUI platform here): they carry the MauiContext
// (Handler.MauiContext.Services) that the app reads from Application.Current and its page, and no
// native view.
using Microsoft.Maui.Handlers;

namespace Sydara.Maui.Host;

public static class HostHandlers
{
    public static void Attach(Element element, IMauiContext context)
    {
        if (element is VisualElement visual)
        {
            var handler = new HostViewHandler();
            handler.SetMauiContext(context);
            visual.Handler = handler;
        }
        else
        {
            var handler = new HostElementHandler();
            handler.SetMauiContext(context);
            element.Handler = handler;
        }
    }

    private sealed class HostElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, HostElementHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class HostViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>())
    {
        protected override object CreatePlatformView() => new();
    }
}
