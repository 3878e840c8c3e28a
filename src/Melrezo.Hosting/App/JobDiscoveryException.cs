/*
 * Exception that puts a fixed sentence about process discovery failing in front of the given error
 * text.
 */
using System;

namespace Melrezo.Hosting
{
    public class JobDiscoveryException : ApplicationException
    {
        public JobDiscoveryException(string error) : base(message: $"Could not discover processes. {error}")
        {
        }
    }
}
