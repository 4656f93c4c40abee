/*
 * Carries the text placed before and after a multipart form-data binary block.
 */
namespace GALDALIA.OpenCDEApi.Core.Models
{
    public class MultipartFormDataModel
    {
        public string prefix { get; set; }
        public string suffix { get; set; }
    }
}
