using Newtonsoft.Json;
using System;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Annotations.
    /// GET /Annotations
    /// </summary>
    internal class AnnotationsResponse : Response
    {
        /// <summary>
        /// Gets or sets the annotations on the server.
        /// </summary>
        [JsonProperty("value")]
        public Annotation[] Annotations { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Annotation
    {
        /// <summary>
        /// Gets or sets the id of the annotation. When the creator is a user, the ID is in the format "User:&lt;user name&gt;:&lt;unique number&gt;".
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the text of the annotation. Markup is supported when creating the annotation, but is not supported when the text is returned.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the creator of the annotation.
        /// </summary>
        public string Creator { get; set; }

        /// <summary>
        /// Gets or sets the time when to annotation was created.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the last user to update the annotation.
        /// </summary>
        public string LastUpdatedBy { get; set; }

        /// <summary>
        /// Gets or sets the last time the annotation was updated.
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Gets or sets the type of the comment value, one of:
        /// "Text"
        /// "Number"
        /// "Null"
        /// "String"
        /// </summary>
        public string commentType { get; set; }

        /// <summary>
        /// Gets or sets the comment value.
        /// </summary>
        public string commentValue { get; set; }

        /// <summary>
        /// Gets or sets the number attachments. Must be expanded to use.
        /// </summary>
        [JsonProperty("Attachments@odata.count", NullValueHandling = NullValueHandling.Ignore)]
        public int? AttachmentCount { get; set; }

        /// <summary>
        /// Gets or sets the list of objects that the attachments are attached to. Must be expanded to use.
        /// </summary>
        [JsonProperty("Attachments", NullValueHandling = NullValueHandling.Ignore)]
        public Attachment[] Attachment { get; set; }

        /// <summary>
        /// Gets or sets the members that together represent the dimensional context of the annotation. A member is returned for each dimension in the cube with members set to the Default member.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        // Raw back from server, may not be set if GETing organiser
        public Member[] DimensionalContext { get; set; }

        /// <summary>
        /// Gets or sets the reference to the members that together represent the dimensional context of the annotation.
        /// </summary>
        [JsonProperty("DimensionalContext@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        // Required for POST of annotation for organiser
        public MemberReference[] DimensionalContextReference { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Attachment : NamedObject
    {
        /// <summary>
        /// Gets or sets the description of the file.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the mime type of the file.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the length of the file in bytes.
        /// </summary>
        public long Size { get; set; }
    }
}
