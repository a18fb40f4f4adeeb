/*
 * Wraps every page body in an ErrorBoundary so that an unhandled exception in a page is caught by
 * the layout instead of ending the whole circuit. Normally the boundary renders Body inside a page
 * div. After an exception it renders a warning panel with the exception text encoded as base64,
 * plus a button. The button calls Recover on the boundary instance, which is captured by reference
 * during rendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WalkingPadRemote.Components.Layout;

public class MainLayout : LayoutComponentBase {
    /// <summary>
    /// Set by the reference capture when the boundary component is created, and null before that,
    /// which is why the click handler uses a null-conditional call.
    /// </summary>
    private ErrorBoundary? errorBoundary;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<ErrorBoundary>(0);

        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "page mb-5 pb-3 pb-md-0 mb-md-0 pb-md-0");
            content.AddContent(4, Body);
            content.CloseElement();
        }));

        // ErrorBoundary renders this fragment in place of ChildContent once a descendant throws,
        // and passes the caught exception in as ex; the four outer wrappers opened here are closed
        // in reverse order at the end.
        builder.AddAttribute(5, "ErrorContent", (RenderFragment<Exception>)(ex => error => {
            error.OpenElement(6, "div");
            error.AddAttribute(7, "class", "page mb-5 pb-3 pb-md-0 mb-md-0 pb-md-0");
            error.OpenElement(8, "div");
            error.AddAttribute(9, "class", "mt-5");
            error.OpenElement(10, "div");
            error.AddAttribute(11, "class", "container");
            error.OpenElement(12, "div");
            error.AddAttribute(13, "class", "alert alert-warning");
            error.AddAttribute(14, "role", "alert");
            error.AddMarkupContent(15, "<div class=\"text-center\"><h2>Error detected</h2></div>\n                        ");

            error.OpenElement(16, "div");
            error.AddAttribute(17, "class", "text-center");
            error.OpenElement(18, "button");
            error.AddAttribute(19, "class", "btn btn-secondary");
            // Recover clears the boundary's caught error so that ChildContent, and with it Body,
            // is rendered again on the next render.
            error.AddAttribute(20, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, _ => errorBoundary?.Recover()));
            error.AddMarkupContent(21, "\n                                Go Back To App\n                            ");
            error.CloseElement();
            error.CloseElement();

            error.AddMarkupContent(22, "\n                        <hr>\n                        ");
            error.AddMarkupContent(23, "<div>\n                            To report this error please email the below message to <a class=\"regular-link\" href=\"mailto:support@app-feedback.example\">support@app-feedback.example</a></div>\n                        ");

            error.OpenElement(24, "div");
            error.OpenElement(25, "code");
            error.AddMarkupContent(26, "                                ================= BEGIN ERROR =================\n                                <br>\n                                ");
            // AddContent writes text rather than markup, so the base64 string appears literally
            // inside the code element.
            error.AddContent(27, convertExceptionToBase64(ex));
            error.AddMarkupContent(28, "\n                                <br>\n                                ================= END ERROR =================\n                            ");
            error.CloseElement();
            error.CloseElement();

            error.CloseElement();
            error.CloseElement();
            error.CloseElement();
            error.CloseElement();
        }));

        // The capture follows all of the component's attributes because the builder accepts
        // attribute frames only directly after the opened component.
        builder.AddComponentReferenceCapture(29, reference => errorBoundary = (ErrorBoundary)reference);
        builder.CloseComponent();
    }

    /// <summary>
    /// Exception.ToString includes the type, message, stack trace and inner exceptions, and UTF-8
    /// plus base64 turn it into a single line of letters, digits, '+', '/' and '=' padding; every 3
    /// bytes become 4 characters, so a 10-byte text yields 16 characters.
    /// </summary>
    private string convertExceptionToBase64(Exception exRaw) {
        return Convert.ToBase64String(
            System.Text.Encoding.UTF8.GetBytes(
                exRaw.ToString()));
    }
}
