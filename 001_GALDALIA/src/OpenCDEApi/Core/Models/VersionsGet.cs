using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GALDALIA.OpenCDEApi.Core.Models
{
    /// <summary> Represents a versions get model. </summary>
    public class VersionsGet
    {
        /// <summary>
        /// Array with the API versions available.
        /// </summary>
        [Required]
        [JsonPropertyName("versions")]
        public IEnumerable<Versions> Versions { get; set; }
    }
}
