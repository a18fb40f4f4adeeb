/*
 * Runs the cloud backup sign-in and sync page. SendLoginCode posts the entered email through the
 * API client, copies the returned key into ValidationCode and, in the same click, calls
 * TestAndThenSaveApiKey. That method stores the key on ApiClientService, proves it with an
 * authorized test call and then starts a sync through HistoryService. BuildRenderTree reads only
 * the page's flags, its two error strings and the history service, so each handler changes the
 * view by setting those values. Unlink resets the flags and clears the key, which returns the page
 * to the empty email form.
 */
using Microsoft.AspNetCore.Components;
using System.Net.Mail;
using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages;

[Route("/backupandsync")]
public class BackupAndSync : ComponentBase
{
    /// <summary>
    /// Bound to the email input, which writes it back on the change event, so it holds the last
    /// committed text rather than every keystroke.
    /// </summary>
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// A non-empty value makes the render show a dismissible danger alert above the email form; an
    /// empty value hides it.
    /// </summary>
    public string EmailError { get; set; } = string.Empty;
    /// <summary>
    /// True only while SendLoginCode awaits the API. It swaps the Connect button for a disabled
    /// spinner button, so the request cannot be started again from the page meanwhile.
    /// </summary>
    public bool EmailIsLoading { get; set; } = false;

    /// <summary>
    /// Once true, the email form is replaced by a success alert and the validation-code section
    /// appears. On this page only Unlink sets it back to false.
    /// </summary>
    public bool EmailHasBeenSent { get; set; } = false;

    /// <summary>
    /// Filled from the response key in SendLoginCode, but the user can also edit it through the
    /// Validate Code input. Whatever it holds is what TestAndThenSaveApiKey passes to SetKey.
    /// </summary>
    public string ValidationCode { get; set; } = string.Empty;
    public string ValidationCodeError { get; set; } = string.Empty;
    /// <summary>
    /// True while TestAndThenSaveApiKey runs. It swaps the Validate button for a disabled spinner
    /// button.
    /// </summary>
    public bool ValidationCodeIsLoading { get; set; } = false;

    /// <summary>
    /// The page's own copy of the sign-in state. It is read once at init, set true after a
    /// successful test call and set false by Unlink. It chooses between the sign-in steps and the
    /// linked banner, and it gates the Unlink button.
    /// </summary>
    public bool IsAuthorized { get; set; } = false;

    [Inject]
    private HistoryService history { get; set; } = default!;

    [Inject]
    private ApiClientService apiClient { get; set; } = default!;

    /// <summary>
    /// A key already held by the API client shows the linked state on first render. This page reads
    /// the authentication state only here.
    /// </summary>
    protected override void OnInitialized()
    {
        IsAuthorized = apiClient.IsAuthenticated();
    }

    /// <summary>
    /// Both error alerts' close buttons call this, so dismissing either alert clears both messages.
    /// </summary>
    public void ClearErrors()
    {
        EmailError = string.Empty;
        ValidationCodeError = string.Empty;
    }

    /// <summary>
    /// The emptiness check runs before the format check. Each failure sets a message and returns
    /// before EmailIsLoading is set, so invalid input never shows the spinner. Example: "" gives
    /// "Please enter an email", while "a@b." fails IsValidEmail and gives the format message.
    /// </summary>
    public async Task SendLoginCode()
    {
        EmailError = string.Empty;
        if (string.IsNullOrEmpty(Email))
        {
            EmailError = "Please enter an email";
            return;
        }

        if (!IsValidEmail(Email))
        {
            EmailError = "Email not formatted properly";
            return;
        }

        // Set before the first await so that the render Blazor performs when the handler yields
        // already shows the spinner.
        EmailIsLoading = true;

        var client = apiClient.GetClient();

        var emailPost = new EmailPost();
        emailPost.Email = Email;

        try
        {
            // The converted response key becomes the validation code, so on this path the user
            // never pastes anything. EmailHasBeenSent is set first, so the validation section
            // stays visible even if the key test that follows fails.
            var response = await client.MagicLoginNoEmailSentAsync(emailPost);
            EmailHasBeenSent = true;
            ValidationCode = response.Key.ToString();
            await TestAndThenSaveApiKey();
        }
        catch (Exception ex)
        {
            // Only failures of the request itself land here, and EmailHasBeenSent stays false, so
            // the email form is shown again with the message. TestAndThenSaveApiKey catches its
            // own exceptions, which then appear under ValidationCodeError instead.
            EmailError = $"{ex.Message}";
        }

        // Reset outside the try/catch so that the spinner clears after both success and failure.
        EmailIsLoading = false;
    }

    private bool IsValidEmail(string email)
    {
        string trimmedEmail = email.Trim();

        if (trimmedEmail.EndsWith("."))
        {
            return false;
        }
        try
        {
            var addr = new MailAddress(email);
            return addr.Address == trimmedEmail;
        }
        catch
        {
            return false;
        }
    }

    public static Guid Decode(string value)
    {
        value = value
            .Replace("_", "/")
            .Replace("-", "+");
        return new Guid(Convert.FromBase64String(value + "=="));
    }

    /// <summary>
    /// Stores ValidationCode on the API client first and only then asks for a client to run the
    /// authorized test call. IsAuthorized becomes true and the sync starts only if that call
    /// completes without throwing. Both the Validate button and SendLoginCode call this method.
    /// </summary>
    public async Task TestAndThenSaveApiKey()
    {
        ValidationCodeIsLoading = true;

        try
        {
            // Save this api Key
            // Query Test Authorized use
            apiClient.SetKey(ValidationCode);
            var client = apiClient.GetClient();
            await client.TestauthorizedgetAsync();
            IsAuthorized = true;
            await ManualSync();
        }
        catch (Exception ex)
        {
            // Any exception in the try, from the test call or from the sync that follows it, is
            // shown as ValidationCodeError. The key is then cleared, so a rejected code is not
            // left stored on the API client.
            ValidationCodeError = $"{ex.Message}";
            apiClient.ClearKey();
        }
        // Reset after both outcomes so the Validate button comes back.
        ValidationCodeIsLoading = false;
    }

    /// <summary>
    /// Shared by the Manual Sync button and the step after a successful key test. The sync spinner
    /// follows history.IsSyncingWithServer rather than any flag on this page.
    /// </summary>
    public async Task ManualSync()
    {
        await history.SyncWithServer();
    }

    /// <summary>
    /// Clears every sign-in field so the next render shows the blank email form, and removes the
    /// key from the API client. The history service's last-sync time and error are left as they
    /// are.
    /// </summary>
    public void Unlink()
    {
        IsAuthorized = false;
        EmailHasBeenSent = false;
        Email = string.Empty;
        ValidationCode = string.Empty;
        apiClient.ClearKey();
    }

    /// <summary>
    /// The sequence numbers are fixed literals, one per markup position, so that Blazor's diff can
    /// match frames between renders. When editing, keep each number unique and tied to its
    /// position. The layout is the nav menu with the Settings page marked, then a heading and the
    /// sign-in section, then the always-shown sync actions.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<WalkingPadRemote.Components.Shared.NavMenu>(0);
        __builder.AddComponentParameter(1, "CurrentPage", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<WalkingPadRemote.Models.PageEnum>(WalkingPadRemote.Models.PageEnum.Settings));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\n\n");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "container py-3");
        __builder.AddMarkupContent(5, "<h3>\n        Cloud Backup and Sync\n    </h3>");
        // There are two stages when not authorized. The email form or the sent banner shows first,
        // and the validation-code section follows once an email has been sent.
        if (!IsAuthorized)
        {
            // After a send, the email input and button are replaced by a success alert, so the
            // email cannot be changed without Unlink.
            if (EmailHasBeenSent)
            {
                __builder.AddMarkupContent(6, "<div class=\"alert alert-success\" role=\"alert\">\n                Email Sent Successfully. Please check your inbox.\n            </div>");
            }
            else
            {
                if (!string.IsNullOrEmpty(EmailError))
                {
                    __builder.OpenElement(7, "div");
                    __builder.AddAttribute(8, "class", "alert alert-danger alert-dismissible fade show");
                    __builder.AddAttribute(9, "role", "alert");
                    __builder.AddMarkupContent(10, "<strong>ERROR</strong> ");
                    __builder.AddContent(11, EmailError);
                    __builder.AddMarkupContent(12, "\n\n                    ");
                    __builder.OpenElement(13, "button");
                    __builder.AddAttribute(14, "type", "button");
                    __builder.AddAttribute(15, "class", "close");
                    __builder.AddAttribute(16, "data-dismiss", "alert");
                    __builder.AddAttribute(17, "aria-label", "Close");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(ClearErrors)));
                    __builder.AddMarkupContent(19, "<span aria-hidden=\"true\">&times;</span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(20, "div");
                __builder.AddAttribute(21, "class", "mb-2");
                __builder.AddMarkupContent(22, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Email address</strong></label>\n                ");
                __builder.OpenElement(23, "input");
                __builder.AddAttribute(24, "type", "email");
                __builder.AddAttribute(25, "class", "form-control");
                __builder.AddAttribute(26, "id", "exampleInputEmail1");
                __builder.AddAttribute(27, "aria-describedby", "emailHelp");
                // The value is formatted into the input, and the onchange binder writes the
                // browser's text back to Email. SetUpdatesAttributeName marks "value" as changed
                // by the browser, so the renderer does not treat it as stale.
                __builder.AddAttribute(28, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Email, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(29, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Email = __value, Email, null));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\n                ");
                __builder.AddMarkupContent(31, "<div id=\"emailHelp\" class=\"form-text\">What is your email address?</div>");
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\n            ");
                __builder.OpenElement(33, "div");
                __builder.AddAttribute(34, "class", "mb-4");
                if (EmailIsLoading)
                {
                    __builder.AddMarkupContent(35, "<button type=\"button\" class=\"btn btn-primary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                        <span class=\"ms-2\">\n                            Sending Login Code\n                        </span></button>");
                }
                else
                {
                    __builder.OpenElement(36, "button");
                    __builder.AddAttribute(37, "type", "button");
                    __builder.AddAttribute(38, "class", "btn btn-primary");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(39, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(SendLoginCode)));
                    __builder.AddContent(40, "Connect to Email");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // Rendered only after a send. The key returned by SendLoginCode is already filled in,
            // and the user can edit it and validate again.
            if (EmailHasBeenSent)
            {
                if (!string.IsNullOrEmpty(ValidationCodeError))
                {
                    __builder.OpenElement(41, "div");
                    __builder.AddAttribute(42, "class", "alert alert-danger alert-dismissible fade show");
                    __builder.AddAttribute(43, "role", "alert");
                    __builder.AddMarkupContent(44, "<strong>ERROR</strong> ");
                    __builder.AddContent(45, ValidationCodeError);
                    __builder.AddMarkupContent(46, "\n\n                    ");
                    __builder.OpenElement(47, "button");
                    __builder.AddAttribute(48, "type", "button");
                    __builder.AddAttribute(49, "class", "close");
                    __builder.AddAttribute(50, "data-dismiss", "alert");
                    __builder.AddAttribute(51, "aria-label", "Close");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(52, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(ClearErrors)));
                    __builder.AddMarkupContent(53, "<span aria-hidden=\"true\">&times;</span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(54, "div");
                __builder.AddAttribute(55, "class", "mb-2");
                __builder.AddMarkupContent(56, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Validate Code</strong></label>\n                ");
                __builder.OpenElement(57, "input");
                __builder.AddAttribute(58, "type", "text");
                __builder.AddAttribute(59, "class", "form-control");
                __builder.AddAttribute(60, "id", "exampleInputEmail1");
                __builder.AddAttribute(61, "aria-describedby", "emailHelp");
                __builder.AddAttribute(62, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(ValidationCode, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(63, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => ValidationCode = __value, ValidationCode, null));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(64, "\n                ");
                __builder.AddMarkupContent(65, "<div id=\"emailHelp\" class=\"form-text\">Paste your validation code here and click Validate</div>");
                __builder.CloseElement();
                __builder.OpenElement(66, "div");
                __builder.AddAttribute(67, "class", "mb-4");
                if (ValidationCodeIsLoading)
                {
                    __builder.AddMarkupContent(68, "<button type=\"button\" class=\"btn btn-primary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                        <span class=\"ms-2\">\n                            Validating Code...\n                        </span></button>");
                }
                else
                {
                    __builder.OpenElement(69, "button");
                    __builder.AddAttribute(70, "type", "button");
                    __builder.AddAttribute(71, "class", "btn btn-primary");
                    // Reruns the key test with whatever is currently in ValidationCode, including
                    // a code the user edited.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(TestAndThenSaveApiKey)));
                    __builder.AddContent(73, "Validate Code");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        else
        {
            // The banner replaces both sign-in steps once IsAuthorized is true.
            __builder.AddMarkupContent(74, "<div class=\"alert alert-success\" role=\"alert\">\n            Backup and Sync Linked\n        </div>");
        }
        __builder.AddMarkupContent(75, "<hr>\n    ");
        __builder.AddMarkupContent(76, "<h3>\n        Actions\n    </h3>\n    ");
        __builder.OpenElement(77, "p");
        __builder.AddAttribute(78, "class", "mb-3");
        // The sync button's state comes from the shared history service and not this page, so a
        // sync started elsewhere also shows the spinner. The button shows whether or not the page
        // is linked.
        if (history.IsSyncingWithServer)
        {
            __builder.AddMarkupContent(79, "<button type=\"button\" class=\"btn btn-secondary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                <span class=\"ms-2\">\n                    Syncing...\n                </span></button>");
        }
        else
        {
            __builder.OpenElement(80, "button");
            __builder.AddAttribute(81, "type", "button");
            __builder.AddAttribute(82, "class", "btn btn-secondary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(83, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(ManualSync)));
            __builder.AddContent(84, "Manual Sync");
            __builder.CloseElement();
        }
        // DateTime.MinValue is treated as "never synced", so any other value is displayed as the
        // last successful sync.
        if (history.LastSyncDateTime != DateTime.MinValue)
        {
            __builder.AddMarkupContent(85, "<br>\n            ");
            __builder.OpenElement(86, "span");
            __builder.AddMarkupContent(87, "\n                Last Successful Sync: ");
            __builder.AddContent(88, history.LastSyncDateTime);
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(89, "<span>\n                Last Successful Sync: Never\n            </span>");
        }
        // The history service's last error is shown in red under the sync time whenever it is
        // non-empty, even if a later render shows a newer time.
        if (!string.IsNullOrEmpty(history.LastSyncError))
        {
            __builder.AddMarkupContent(90, "<br>\n            ");
            __builder.OpenElement(91, "span");
            __builder.AddAttribute(92, "class", "text-danger");
            __builder.AddContent(93, "Error: ");
            __builder.AddContent(94, history.LastSyncError);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // Unlink is offered only when linked, since it resets the sign-in state and clears the
        // key.
        if (IsAuthorized)
        {
            __builder.OpenElement(95, "p");
            __builder.AddAttribute(96, "class", "mb-3");
            __builder.OpenElement(97, "button");
            __builder.AddAttribute(98, "type", "button");
            __builder.AddAttribute(99, "class", "btn btn-danger");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(100, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Unlink)));
            __builder.AddContent(101, "Unlink");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
