using System;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// An error of the caller's request: answered with 400.
    /// </summary>
    public class BaseException : Exception
    {
        public BaseException(string message) : base(message)
        {
        }
    }
}
