/*
 * Exception thrown for package failures, such as npm install exiting with a non-zero code, with an
 * optional inner exception.
 */
namespace Melrezo.Hosting.Packages
{
    using System;

    public class PackageException : ApplicationException
    {
        public PackageException(string message) 
            : base(message)
        {
        }

        public PackageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
 
    }
}
