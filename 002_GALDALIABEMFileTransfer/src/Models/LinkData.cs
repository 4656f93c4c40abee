/*
 * Request body holding one URL, bound to the JSON field url; an empty value fails the Required
 * check.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.BEM.FileTransfer.Models;

public class LinkData
{
    public LinkData()
    {
        Url = string.Empty;
    }

    [Required]
    [JsonPropertyName("url")]
    public string Url { get; set; }
}
