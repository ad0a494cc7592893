using System.Runtime.Serialization;

namespace Toolbox
{
    /// <summary>
    /// The numbers are stored in TrayLinksJson and match the kind list's indexes in TrayLinkEditForm.
    /// </summary>
    internal enum TrayLinkKind
    {
        Website = 0,
        Application = 1
    }

    /// <summary>
    /// A user's website or application link in the tray menu, stored as JSON in TrayLinksJson.
    /// </summary>
    [DataContract]
    internal sealed class TrayLink
    {
        [DataMember]
        internal string Id { get; set; }
        [DataMember]
        internal string Name { get; set; }
        [DataMember]
        internal TrayLinkKind Kind { get; set; }
        [DataMember]
        internal string Target { get; set; }
        [DataMember]
        internal bool IsVisible { get; set; }

        /// <summary>
        /// A link stored before IsVisible existed loads shown, as it was.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            IsVisible = true;
        }

        internal TrayLink Clone()
        {
            return (TrayLink)MemberwiseClone();
        }
    }
}
