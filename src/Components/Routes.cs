/*
 * Builds the app's root render tree: an ErrorBoundary wraps a Router that renders each matched
 * route inside MainLayout, moves focus to the first h1 after navigation and sends unmatched paths
 * to NotFound. If a descendant throws, the boundary renders the exception text instead of the
 * routed content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Components.Layout;
using Nuages.Components.Pages;

namespace Nuages.Components
{
    /// <summary>
    /// Wraps the router in an <see cref="ErrorBoundary"/> whose error content shows the
    /// full exception text over the whole window.
    /// </summary>
    public class Routes : ComponentBase
    {
        private ErrorBoundary? _eb;

        /// <summary>
        /// Sequence numbers must stay fixed for each call site so the renderer can diff successive
        /// renders; reusing or reordering them breaks that diffing.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<ErrorBoundary>(0);
            __builder.AddAttribute(1, "ChildContent",
                (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<Router>(2);
                    __builder2.AddComponentParameter(3, "AppAssembly", typeof(Routes).Assembly);
                    __builder2.AddComponentParameter(4, "NotFoundPage", typeof(NotFound));
                    // The same matched RouteData feeds both RouteView and FocusOnNavigate, so
                    // focus follows the page that was actually rendered.
                    __builder2.AddAttribute(5, "Found", (RenderFragment<RouteData>)(routeData => __builder3 =>
                    {
                        __builder3.OpenComponent<RouteView>(6);
                        __builder3.AddComponentParameter(7, "RouteData", routeData);
                        __builder3.AddComponentParameter(8, "DefaultLayout", typeof(MainLayout));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(9, "\r\n                ");
                        __builder3.OpenComponent<FocusOnNavigate>(10);
                        __builder3.AddComponentParameter(11, "RouteData", routeData);
                        __builder3.AddComponentParameter(12, "Selector", "h1");
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }));
            __builder.AddAttribute(13, "ErrorContent",
                (RenderFragment<Exception>)(ex => __builder2 =>
                {
                    __builder2.OpenElement(14, "pre");
                    // Fixed positioning with inset 0 and a very high z-index covers the whole
                    // window above any layout, and pre-wrap keeps long stack lines readable.
                    __builder2.AddAttribute(15, "style",
                        "color:#7CFC00;background:#0b0b0f;padding:16px;margin:0;white-space:pre-wrap;font:12px/1.5 monospace;position:fixed;inset:0;z-index:99999;overflow:auto");
                    __builder2.AddContent(16, ex.ToString());
                    __builder2.CloseElement();
                }));
            // Stores the rendered boundary instance in _eb after each render.
            __builder.AddComponentReferenceCapture(17, __value => _eb = (ErrorBoundary)__value);
            __builder.CloseComponent();
        }
    }
}
