/*
 * Exception whose message the web server sends back in a 400 error response.
 */
using System;

namespace MelsaRio
{
    [Serializable()]
    public class LocalException : Exception
    {
        public LocalException(string message) : base(message)
        {
        }
    }
}
