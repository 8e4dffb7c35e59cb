namespace Photo2Cloud.Core
{
    /// <summary>
    /// Raised with the ID of the folder a provider created.
    /// </summary>
    public delegate void FolderCreatedHandler(object sender, string folderID);
}
