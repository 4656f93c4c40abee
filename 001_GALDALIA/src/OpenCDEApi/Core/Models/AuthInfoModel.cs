using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GALDALIA.OpenCDEApi.Core.Models.FileTransfer;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary>
    /// AuthInfo model object.
    /// </summary>
    public class AuthInfoModel
    {
        /// <summary>
        /// Relative or absolute URL where an user can log in and an access token is issued by the authorization server.
        /// </summary>
        [JsonPropertyName("oauth2_auth_url")]
        public string Oauth2AuthUrl { get; set; }
        /// <summary>
        /// Relative or absolute URL where an access token is issued by the authorization server.
        /// </summary>
        [JsonPropertyName("oauth2_token_url")]
        public string Oauth2TokenUrl { get; set; }
        /// <summary>
        /// If a dynamic client registration is supported this field contains the URL for creating dynamic clients. 
        /// </summary>
        [JsonPropertyName("oauth2_dynamic_client_reg_url")]
        public string Oauth2DynamicClientRegUrl { get; set; }
        /// <summary>
        /// 	Indicates whether the API allows HTTP Basic Authentication. 
        /// Should not be presented to users because the use of HTTP Basic Authentication is not recommended. 
        /// However, in certain environments, HTTP Basic Authentication may be applied.
        /// </summary>
        [JsonPropertyName("http_basic_supported")]
        public bool HttpBasicSupported { get; set; }
        /// <summary>
        /// List of authentication flows supported by the API.
        /// </summary>
        [JsonPropertyName("supported_oauth2_flows")]
        public List<string> SupportedOauth2Flows { get; set; }

    }
}
