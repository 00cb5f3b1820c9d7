/*
 * Renders the app's root page: it sends an already connected user on at once, or shows a button
 * that connects through SoundCloud with `Auth` and then navigates to a checked return path. The
 * fields `_isLoading`, `_isAuthInProgress`, `_errorMessage` and `_loadingText` are all the state
 * `BuildRenderTree` reads. `ConnectBtn` sets them and later clears them. `CancelBtn` reaches the
 * pending connection only through `_authCts`, which exists only while `ConnectBtn` is awaiting.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Nuages.Services;

namespace Nuages.Components.Pages;

[Route("/")]
public class Connect : PageBase
{
    private const string Scope = "b-qa7xoqa1a4";

    /// <summary>
    /// Read from the `returnUrl` query string. It is only followed after `ResolveReturn` accepts
    /// it.
    /// </summary>
    [SupplyParameterFromQuery(Name = "returnUrl")] private string? ReturnUrl { get; set; }

    private string _errorMessage;
    private string _loadingText = "Loading...";
    private bool _isLoading;
    private bool _isAuthInProgress;
    /// <summary>
    /// Non-null only while `ConnectBtn` awaits the connection, so `CancelBtn` does nothing at any
    /// other time.
    /// </summary>
    private CancellationTokenSource? _authCts;

    protected override void OnInitialized()
    {
        // `_isLoading` is set so the first render shows the loading text instead of the connect
        // button while navigation is under way.
        if (Auth.IsConnected)
        {
            _isLoading = true;
            _loadingText = "Loading...";
            Nav.NavigateTo(ResolveReturn(), forceLoad: false);
        }
    }

    private string ResolveReturn()
    {
        // Only paths beginning with a single '/' are followed ("//host" and "/\host" name another
        // site). Anything else, including null or blank, goes to /home.
        if (!string.IsNullOrWhiteSpace(ReturnUrl) && ReturnUrl.StartsWith('/') && !ReturnUrl.StartsWith("//") && !ReturnUrl.StartsWith("/\\"))
            return ReturnUrl;
        return "/home";
    }

    private async Task ConnectBtn()
    {
        // The state is reset before the await so the render during the wait shows the waiting text
        // and the Cancel button, with no earlier error.
        _errorMessage = null;
        _isLoading = true;
        _isAuthInProgress = true;
        _loadingText = "Waiting for SoundCloud...";
        _authCts = new CancellationTokenSource();

        try
        {
            await Auth.ConnectWithSoundCloudAsync(_authCts.Token);
            _loadingText = "Loading...";
            Nav.NavigateTo(ResolveReturn(), forceLoad: false);
        }
        catch (TaskCanceledException)
        {
            // A cancellation is not shown as an error, so the page just returns to its connect
            // button.
            _errorMessage = null;
        }
        catch (Exception ex)
        {
            _errorMessage = "Connection failed: " + ex.Message;
        }
        finally
        {
            // This runs on success, cancellation and failure alike, so the button reappears
            // whenever navigation has not left the page. The source is set to null after disposal
            // so a late Cancel click cannot reach a disposed source.
            _isLoading = false;
            _isAuthInProgress = false;
            _authCts?.Dispose();
            _authCts = null;
        }
    }

    private void CancelBtn() => _authCts?.Cancel();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constants, so the renderer's diff can match each element across
        // renders. Each branch uses its own range of numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-centered");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "img");
        builder.AddAttribute(4, "class", "avatar-lg");
        builder.AddAttribute(5, "src", Auth.AvatarUrl);
        builder.AddAttribute(6, "alt", "Avatar");
        builder.AddAttribute(7, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n\r\n    ");

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "username");
        builder.AddAttribute(11, Scope);
        builder.AddContent(12, Auth.Username ?? "Not connected");
        builder.CloseElement();

        if (_errorMessage != null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "text-error");
            builder.AddAttribute(15, Scope);
            builder.AddContent(16, _errorMessage);
            builder.CloseElement();
        }

        if (_isLoading)
        {
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "text-muted");
            builder.AddAttribute(19, Scope);
            builder.AddContent(20, _loadingText);
            builder.CloseElement();

            // The Cancel button appears only during an interactive connection, not during the
            // redirect done in `OnInitialized`.
            if (_isAuthInProgress)
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn-subtle");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelBtn));
                builder.AddAttribute(24, Scope);
                builder.AddContent(25, "Cancel");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn-img");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectBtn));
            builder.AddAttribute(29, Scope);
            builder.AddMarkupContent(30, "<img src=\"images/btn_connect_sc.png\" alt=\"Connect with SoundCloud\" b-qa7xoqa1a4>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
