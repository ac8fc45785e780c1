/*
 * Names the host states sent as LinkInfo.State strings; a new LinkInfo defaults to NoDocument.
 */
namespace MivoTix.Revit.Link
{
    public static class LinkStates
    {
        public const string Ready = "ready";
        /// <summary>
        /// Sent as "noDocument", not the error code LinkErrors.NoDocument ("NO_TARGET").
        /// </summary>
        public const string NoDocument = "noDocument";
        public const string Family = "family";
        public const string ReadOnly = "readOnly";
        public const string Busy = "busy";
    }
}
