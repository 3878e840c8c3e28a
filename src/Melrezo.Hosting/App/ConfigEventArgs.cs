/*
 * Event data that carries a configuration string; the constructor throws on null, so Config is
 * never null.
 */
using System;
namespace Melrezo.Hosting
{
    public class ConfigEventArgs : EventArgs
    {
        public string Config { get; private set; }

        public ConfigEventArgs(string config)
        {
            this.Config = config ?? throw new ArgumentNullException(nameof(config));
        }
    }
}
