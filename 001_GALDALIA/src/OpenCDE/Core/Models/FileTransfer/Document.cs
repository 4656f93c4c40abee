/*
 * Holds a document's newest version next to the keys of all its versions; the key list starts
 * empty rather than null on construction.
 */
using System.Collections.Generic;
using GALDALIA.OpenCDEApi.Core.Models;

namespace GALDALIA.OpenCDE.Core.Models.FileTransfer
{
    /// <summary>
    ///     Represents a model of Documents
    /// </summary>
    public class Document
    {
        public Document()
        {
            AllVersionsKeys = new List<string>();
        }

        public DocumentVersion LatestVersion { get; set; }
        public List<string> AllVersionsKeys{ get; set; }

    }
    
}
