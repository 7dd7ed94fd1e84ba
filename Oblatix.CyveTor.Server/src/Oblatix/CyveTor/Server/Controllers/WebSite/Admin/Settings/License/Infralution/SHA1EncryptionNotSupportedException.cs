/*
 * Exception type offering the three usual constructors: empty, message only, and message with an
 * inner exception, each passed straight to Exception.
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }


        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }


        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
