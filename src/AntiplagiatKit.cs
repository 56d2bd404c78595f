namespace EvvoRix
{
    public static class AntiplagiatKit
    {
        public static apResult UploadFile(string url, apFileData fileData)
        {
            // The base address goes through NormUrl before the endpoint name is appended directly,
            // so the base must not carry its own path suffix.
            return WebKit.JPost<apResult>(url.NormUrl() + "UploadFile", fileData, true);
        }

        public static apResult GetCheckStatus(string url, string fileId)
        {
            // Status query and refresh share the CheckDocument endpoint and differ only by verb:
            // POST here, PUT below.
            return WebKit.JPost<apResult>(url.NormUrl() + "CheckDocument", fileId, true);
        }
        
        public static apResult RefreshCheckData(string url, string fileId)
        {
            return WebKit.JPut<apResult>(url.NormUrl() + "CheckDocument", fileId, true);
        }

        /// <summary>
        /// This overload indexes an already uploaded document by id with GET; the other overload
        /// sends full metadata with POST.
        /// </summary>
        public static apResult AddToIndex(string url, string fileId)
        {
            return WebKit.JGet<apResult>(url.NormUrl() + "Indexing/" + fileId);
        }

        public static apResult AddToIndex(string url, apAddToIndexParams apparams)
        {
            return WebKit.JPost<apResult>(url.NormUrl() + "Indexing", apparams, true);
        }

        public static apResult RemoveFromIndex(string url, string fileId)
        {
            return WebKit.JDelete<apResult>(url.NormUrl() + "Indexing/" + fileId);
        }

        public static apResult GetProvider(string url)
        {
            // The address is used exactly as given, without NormUrl or an endpoint suffix.
            return WebKit.JGet<apResult>(url);
        }
    }
}
