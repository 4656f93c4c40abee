/*
 * Project name, root path and file size limit returned once the folder tree is built.
 */
namespace GALDALIA.BEM.FileTransfer.Models;

public class SettingsModel
{
    public string ProjectName { get; set; }
    public string RootFolder { get; set; }
    public long MaxFileSize { get; set; }
}
