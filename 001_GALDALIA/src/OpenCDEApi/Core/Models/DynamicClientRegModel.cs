using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models;

public class DynamicClientRegModel
{
    /// <summary>
    /// Voluntary. The name of the application which will be displayed to the user inside the native OpenCDE clients. Must not contain scripts, URL, email addresses, or any other markup code.
    /// </summary>
    [JsonPropertyName("client_name")]
    public string ClientName { get; set; }
    /// <summary>
    /// Voluntary. Longer description of the application which will be displayed to the user inside the native OpenCDE applications. Must not contain scripts, markup, or other potentially harmful statements.
    /// </summary>
    [JsonPropertyName("client_description")]
    public string ClientDescription { get; set; }
    /// <summary>
    /// Voluntary. The application URL which will be shown to the user as a clickable link inside the native OpenCDE applications. Must not contain scripts, markup, or other potentially harmful statements.
    /// </summary>
    [JsonPropertyName("client_url")]
    public string ClientUrl { get; set; }
    /// <summary>
    /// A valid HTTPS URL (can start with com.app:/, io.callback: or pmglobal: - these are allowed schemas not variables) which will be called as a callback after an OAuth2 code flow has succeeded and the authorization server has sent back a code parameter.
    /// </summary>
    [JsonPropertyName("redirect_url")]
    public string RedirectUrl { get; set; }
}
