/*
 * Data contracts mirroring a Google Drive file resource in JSON. FileResource is the root, and its
 * labels, indexable text, user permission and parents nest as DriveLabels, DriveText,
 * DrivePermission and DriveParent. Each DataMember Name gives the camelCase JSON key. The C#
 * property names can therefore change, but those key strings must match the JSON exactly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class DriveLabels
    {
        [DataMember(Name = "starred")]
        public bool Starred { get; set; }

        [DataMember(Name = "hidden")]
        public bool Hidden { get; set; }

        [DataMember(Name = "trashed")]
        public bool Trashed { get; set; }
    }

    [DataContract]
    public class DriveText
    {
        [DataMember(Name = "text")]
        public string Text { get; set; }
    }

    [DataContract]
    public class DrivePermission
    {
        [DataMember(Name = "kind")]
        public string Kind { get; set; }

        [DataMember(Name = "etag")]
        public string Etag { get; set; }

        [DataMember(Name = "role")]
        public string Role { get; set; }

        [DataMember(Name = "additionalRoles")]
        public List<string> AdditionalRoles { get; set; }

        [DataMember(Name = "type")]
        public List<string> Type { get; set; }
    }

    [DataContract]
    public class DriveParent
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "parentLink")]
        public string ParentLink { get; set; }
    }

    [DataContract]
    public class FileResource
    {
        [DataMember(Name = "kind")]
        public string Kind { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "etag")]
        public string Etag { get; set; }

        [DataMember(Name = "selfLink")]
        public string SelfLink { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "mimeType")]
        public string MimeType { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Holds the starred, hidden and trashed flags; if the labels object is missing, this stays
        /// null.
        /// </summary>
        [DataMember(Name = "labels")]
        public DriveLabels Labels { get; set; }

        /// <summary>
        /// The four date fields are typed DateTime, unlike the Picasa contracts, which keep times
        /// as strings, so conversion happens during deserialization.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByMeDate")]
        public DateTime ModifiedByMeDate { get; set; }

        [DataMember(Name = "lastViewedDate")]
        public DateTime LastViewedDate { get; set; }

        /// <summary>
        /// Each DriveParent holds one parent's id and link, and a file can list several.
        /// </summary>
        [DataMember(Name = "parentsCollection")]
        public List<DriveParent> ParentsCollection { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "indexableText")]
        public DriveText IndexableText { get; set; }

        [DataMember(Name = "userPermission")]
        public DrivePermission UserPermission { get; set; }

        [DataMember(Name = "fileExtension")]
        public string FileExtension { get; set; }

        [DataMember(Name = "md5Checksum")]
        public string Md5Checksum { get; set; }

        /// <summary>
        /// Typed long, so byte counts above int's limit of 2,147,483,647 still fit.
        /// </summary>
        [DataMember(Name = "fileSize")]
        public long FileSize { get; set; }
    }
}
