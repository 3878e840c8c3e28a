/*
 * Prepares one job run by writing its configuration to a file in a per-instance temp folder and
 * then points the application's arguments at that file.
 */
using Melrezo.Hosting.Packages;
using System;
using System.IO;
using System.Text;

namespace Melrezo.Hosting
{
    public class JobRun : ProcessExecution
    {
        private readonly string debug;

        public string ConfigPath { get; }

        /// <summary>
        /// The debug flag is also passed to the base as its useShellExecute argument, so a debug
        /// run does not redirect output, and it adds " -d" to the arguments.
        /// </summary>
        public JobRun(LocalJob process, string config, Guid? instanceId, bool debug) : base(process.Package, "", debug)
        {
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            if (string.IsNullOrWhiteSpace(config))
            {
                throw new ArgumentNullException(nameof(config));
            }

            // The folder is <temp>/melrezo/<instance id>, or a new GUID when no id is given; a
            // repeated id reuses the folder and overwrites config.json.
            var melrezoPath = Path.Combine(Path.GetTempPath(), "melrezo", (instanceId ?? Guid.NewGuid()).ToString());
            Directory.CreateDirectory(melrezoPath);
            this.ConfigPath = Path.Combine(melrezoPath, "config.json");

            using (var fileStream = new StreamWriter(File.Open(ConfigPath, FileMode.Create), Encoding.UTF8))
            {
                fileStream.Write(config);
                fileStream.Flush();
            }

            this.debug = debug ? " -d" : string.Empty;
        }

        protected override string GetArguments()
        {
            // For example: run "<temp>/melrezo/<id>/config.json" -s -d when debugging, or without
            // " -d" otherwise.
            return $"run \"{ConfigPath}\" -s{debug}";
        }
    }
}
