/*
 * Request and reply shapes for AntiplagiatKit. apFileData is the upload body, and
 * apAddToIndexParams is the indexing body. apResult is the reply deserialized for every call,
 * carrying the file id, score and check status.
 */
namespace EvvoRix
{
    public class apFileData
    {
        public string FilePath { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public int PublishYear { get; set; }
        public string Tester { get; set; }

        public string OriginalFileName { get; set; }
    }

    /// <summary>
    /// The state of a plagiarism check.
    /// </summary>
    public enum CheckStatus
    {
        /// <summary>
        /// NotStarted has the value 0, so a newly created apResult starts with this status.
        /// </summary>
        NotStarted,
        InProgress,
        Ready,
        Failed
    }

    public class apResult
    {
        public string FileName { get; set; }
        public string ErrorMessage { get; set; }
        public string FileId { get; set; }
        public string Url { get; set; }

        public float Score { get; set; }
        public CheckStatus Status { get; set; }
    }

    public class apAddToIndexParams
    {
        public string filename;
        public string body;
        public string authors;
        public string title;
        public string annotation;
        public string doi;
        public string publishdate;
        public string publishhouse;
        public string url;
        public string externalid;
        public string bibref;
        /// <summary>
        /// This is the only non-string field in the indexing parameters.
        /// </summary>
        public int coll_id;
    }

}
