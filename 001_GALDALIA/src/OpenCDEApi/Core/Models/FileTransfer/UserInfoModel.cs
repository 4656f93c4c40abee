namespace GALDALIA.OpenCDEApi.Core.Models.FileTransfer
{
    /// <summary>
    /// User info model.
    /// </summary>
    public class UserInfoModel
    {
        /// <summary>
        /// FirstName and LastName separated by a space of the user that is logging
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// Name of the organization who the user belongs.
        /// </summary>
        public string OrganizationName { get; set; }
        /// <summary>
        /// Information about the user.
        /// </summary>
        public string Info { get; set; }
    }
}
