namespace Secretariat.Shared.Model
{
    /// <summary>
    /// Result of a shared-access token request: the blob address and the token that grants access
    /// to it.
    /// </summary>
    public class SasTokenResult
    {
        public string BlobUri { get; set; } // URI of the blob to be accessed
        public string SasToken { get; set; }
    }
}
