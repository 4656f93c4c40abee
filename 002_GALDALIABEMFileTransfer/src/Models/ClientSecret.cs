/*
 * Stored OAuth tokens of the signed-in user, read from the token endpoint's JSON. expires_in sets
 * Expires, which is the value kept in the database, and reading expires_in gives the seconds left.
 */
using LiteDB;
using System.Text.Json.Serialization;

namespace GALDALIA.BEM.FileTransfer.Models;

public class ClientSecret : IEntity
{
    public ClientSecret()
    {
    }
    public ClientSecret(string? accessToken, string? refreshToken, string? tokenType, int expiresIn)
    {
        ID = Guid.NewGuid();
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        TokenType = tokenType;
        ExpiresIn = expiresIn;
    }
    public Guid ID { get; set; }
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }
    [BsonIgnore]
    [JsonPropertyName("expires_in")]
    public int ExpiresIn
    {
        get => (int)(Expires - DateTime.Now).TotalSeconds;
        set => Expires = DateTime.Now.AddSeconds(value);
    }
    public DateTime Expires { get; set; }
}
