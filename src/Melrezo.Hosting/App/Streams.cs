using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melrezo.Execution.Host;

namespace Melrezo.Hosting
{
    /// <summary>Hands a run's stdout and stderr lines to its results connection.</summary>
    public class StandardStreamAccumulator : IAsyncDisposable
    {
        private readonly ResultsChannel.Connection progress;
        /// <summary>
        /// Locked because Send can add tasks while DisposeAsync copies the list.
        /// </summary>
        private readonly List<Task> sent = new List<Task>();

        public StandardStreamAccumulator(ProcessExecution execution, ResultsChannel.Connection progress)
        {
            this.progress = progress;
            execution.OnStdOut((index, line) => Send("out", index, line));
            execution.OnStdErr((index, line) => Send("err", index, line));
        }

        private Task Send(string stream, int index, string line)
        {
            var task = progress.Log(stream, index, line);
            lock (sent) sent.Add(task);
            return task;
        }

        /// <summary>
        /// Waits for every line already handed over before flushing, so the flush follows them.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Task[] tasks;
            lock (sent) tasks = sent.ToArray();
            await Task.WhenAll(tasks);
            await progress.FlushAsync();
        }
    }

    public class StartJobException : Exception
    {
        /// <summary>
        /// The inner exception's message is repeated in this one.
        /// </summary>
        public StartJobException(Exception innerException) : base("The job could not be started: " + innerException.Message, innerException) { }
    }

    public class InvalidApiKeyException : Exception
    {
        public InvalidApiKeyException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class ExceptionExtensions
    {
        /// <summary>The exception with its type, message and stack, and those of its inner exceptions.</summary>
        public static string ToDetailedString(this Exception exception) => exception?.ToString();
    }
}
