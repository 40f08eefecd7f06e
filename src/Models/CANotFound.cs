namespace WinCaApiEE.Models
{
    /// <summary>
    /// A file of the CA store is missing.
    /// </summary>
    public class CANotFound : BaseException
    {
        public CANotFound() : base("The requested file was not found in the CA store.")
        {
        }
    }
}
