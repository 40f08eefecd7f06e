namespace WinCaApiEE.Models
{
    /// <summary>
    /// Answer of every endpoint: an error code and a message.
    /// </summary>
    public class APIGenericResponse
    {
        public int ErrorCode { get; set; }

        public string Message { get; set; }
    }
}
