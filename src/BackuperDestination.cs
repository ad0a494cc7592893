using System.Runtime.Serialization;

namespace Toolbox
{
    /// <summary>
    /// Stored as numbers in BackuperDestinationsJson, so the values must not change. AmazonS3,
    /// Dropbox, BackblazeB2 and Sftp are older providers that can still be listed but not used.
    /// </summary>
    internal enum BackuperDestinationKind
    {
        LocalFolder = 0,
        AmazonS3 = 1,
        Dropbox = 2,
        BackblazeB2 = 3,
        Sftp = 4,
        GoogleDrive = 5,
        ScpWinScp = 6
    }

    /// <summary>
    /// Where backups are written. For WinSCP, Endpoint is the saved site, RemoteFolder the remote
    /// directory and ClientPath WinSCP.com. For Google Drive, Endpoint is the folder name,
    /// RemoteFolder and GoogleDriveFolderId the folder ID, and ClientPath the credentials JSON in
    /// advanced mode.
    /// </summary>
    [DataContract]
    internal sealed class BackuperDestination
    {
        [DataMember]
        internal string Id { get; set; }
        [DataMember]
        internal string Name { get; set; }
        [DataMember]
        internal BackuperDestinationKind Kind { get; set; }
        [DataMember]
        internal string Path { get; set; }
        [DataMember]
        internal string Endpoint { get; set; }
        [DataMember]
        internal string RemoteFolder { get; set; }
        [DataMember]
        internal string Username { get; set; }
        [DataMember]
        internal int Port { get; set; }
        [DataMember]
        internal string ClientPath { get; set; }
        [DataMember]
        internal string GoogleDriveFolderId { get; set; }

        internal BackuperDestination Clone()
        {
            return (BackuperDestination)MemberwiseClone();
        }

        /// <summary>
        /// Destinations are listed directly in combo boxes, which show this text.
        /// </summary>
        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }
}
