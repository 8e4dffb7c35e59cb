/*
 * Holds one file or folder entry: its name, id, path, modification time, size and two folder
 * flags, each marked DataMember. FolderImage adds a read-only icon path that follows the current
 * application theme.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Serialization;
using Photo2Cloud.Core;

namespace Photo2Cloud.Core.Models.Structures
{
    public class Item
    {
        [DataMember]
        public string Name
        {
            get;
            set;
        }

        [DataMember]
        public string Id
        {
            get;
            set;
        }

        [DataMember]
        public string Path
        {
            get;
            set;
        }

        [DataMember]
        public DateTime Modified
        {
            get;
            set;
        }

        [DataMember]
        public long Bytes
        {
            get;
            set;
        }

        [DataMember]
        public bool Is_Folder
        {
            get;
            set;
        }

        [DataMember]
        public bool Is_BackFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Computed on each read and not a DataMember. Dark is chosen when the host background's
        /// red channel is anything other than 255, so a background with red 255 gets Folder.png.
        /// </summary>
        public string FolderImage
        {
            get
            {
                return ApplicationThemeManager.Theme == ApplicationTheme.Dark ? "/Images/Icons/FolderDark.png" : "/Images/Icons/Folder.png";
            }
        }
    }
}
