namespace TalmeVio
{
    using System;
    using System.Web;

    /// <summary>
    /// Content types of files sent to the browser, looked up from the file extension.
    /// </summary>
    public static class MimeTypes
    {
        private const string Unknown = "application/octet-stream";

        /// <param name="extension">The extension, with or without its leading dot.</param>
        /// <param name="throwIfUnknown">Throw for an extension with no known type rather than give the generic binary type.</param>
        public static string GetMimeType(string extension, bool throwIfUnknown = false)
        {
            if (string.IsNullOrEmpty(extension))
                throw new ArgumentNullException(nameof(extension));
            string type = MimeMapping.GetMimeMapping("file" + (extension.StartsWith(".") ? "" : ".") + extension);
            if (type == Unknown && throwIfUnknown)
                throw new ArgumentException("Unknown file extension: " + extension, nameof(extension));
            return type;
        }
    }
}
