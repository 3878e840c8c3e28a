/*
 * Runs an application as a child process once, collecting its stdout and stderr lines and
 * optionally passing each line to a callback. The manifest constructor reads the runner and the
 * application from the package and uses the folder of ApplicationPath inside the package as the
 * working directory. Subclasses change the arguments or working directory through the virtual
 * getters. Callbacks must be set through OnStdOut and OnStdErr before RunAsync to receive every
 * line. After RunAsync finishes, Pid, ExitCode, RunDuration and TimedOut describe the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melrezo.Hosting.Packages;

namespace Melrezo.Hosting
{
    public class ProcessExecution : IDisposable
    {
        private readonly string runner;
        private readonly string application;
        private readonly string args;
        private readonly string workingDirectory;
        private readonly bool useShellExecute;
        /// <summary>
        /// Together with started, this limits RunAsync to one run. A second call throws
        /// InvalidOperationException, which the catch block wraps in StartJobException.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Completed by the first non-empty line on either stream. RunAsync uses it to wait briefly
        /// for output after the process exits.
        /// </summary>
        private readonly TaskCompletionSource<bool> firstOutputReceived = new TaskCompletionSource<bool>();
        /// <summary>
        /// Holds the tasks returned by the callbacks. It is locked because the two stream handlers
        /// add to it from different threads.
        /// </summary>
        private readonly System.Collections.Generic.List<Task> logTasks = new System.Collections.Generic.List<Task>();

        private bool started;
        private readonly StringBuilder output = new StringBuilder();
        private readonly StringBuilder error = new StringBuilder();

        private Process process;
        private Func<int, string, Task> onStdout;
        private Func<int, string, Task> onStderr;

        /// <summary>
        /// Zero-based counts of non-empty lines on each stream, passed to the callbacks: the third
        /// stdout line gets index 2.
        /// </summary>
        private int stdoutIndex;
        private int stderrIndex;

        public int Pid { get; private set; }

        public string Output => this.output.ToString();

        public string Error => this.error.ToString();

        public int? ExitCode { get; private set; }

        public TimeSpan RunDuration { get; private set; }

        public bool TimedOut { get; private set; }

        /// <summary>
        /// Example: with package path /p and ApplicationPath bin/app.dll, the working directory is
        /// /p/bin.
        /// </summary>
        public ProcessExecution(LocalPackage package, string args = "", bool useShellExecute = false) : this(package?.Manifest.Runner, package?.Manifest.Application, args, Path.Combine(package.Path, Path.GetDirectoryName(package.Manifest.ApplicationPath)), useShellExecute)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
        }

        public ProcessExecution(string runner, string application, string args, string workingDirectory, bool useShellExecute = false)
        {
            // A blank runner becomes null, which makes RunAsync start the application file
            // directly.
            this.runner = string.IsNullOrWhiteSpace(runner) ? null : runner;
            this.application = application;
            this.args = args;
            this.workingDirectory = workingDirectory;
            this.useShellExecute = useShellExecute;
        }

        public void Dispose()
        {
            process?.Dispose();
        }

        protected virtual string GetArguments()
        {
            return this.args;
        }

        protected virtual string GetWorkingDirectory()
        {
            return this.workingDirectory;
        }

        public async Task RunAsync(int timeout = -1)
        {
            // Any negative value becomes Timeout.Infinite (-1), the only negative value that
            // Task.Delay accepts, so -5 means wait forever.
            if (timeout < 0)
            {
                timeout = Timeout.Infinite;
            }

            await semaphore.WaitAsync();

            try
            {
                if (started)
                {
                    throw new InvalidOperationException($"{nameof(RunAsync)} cannot be called multiple times");
                }

                started = true;
                var sysprocess = this.process = new Process();
                var args = " " + this.GetArguments();
                // With a runner, the runner is the executable and the application is the first
                // argument. Without one, the application path is joined to the working directory
                // and started directly.
                if (this.runner != null)
                {
                    sysprocess.StartInfo.FileName = this.runner;
                    sysprocess.StartInfo.Arguments = $"{this.application} {args}".Trim();
                }
                else
                {
                    sysprocess.StartInfo.FileName = Path.Combine(this.GetWorkingDirectory(), this.application);
                    sysprocess.StartInfo.Arguments = args.Trim();
                }

                var exited = new TaskCompletionSource<bool>();
                sysprocess.StartInfo.WorkingDirectory = this.GetWorkingDirectory();
                // Output is redirected only without shell execute, because the two cannot be
                // combined. In shell mode no lines are captured or passed on.
                sysprocess.StartInfo.RedirectStandardOutput = !this.useShellExecute;
                sysprocess.StartInfo.RedirectStandardError = !this.useShellExecute;
                sysprocess.StartInfo.UseShellExecute = this.useShellExecute;
                // Required for the Exited event below to fire.
                sysprocess.EnableRaisingEvents = true;
                sysprocess.Exited += (s, e) => exited.SetResult(true);
                sysprocess.OutputDataReceived += Sysprocess_OutputDataReceived;
                sysprocess.ErrorDataReceived += this.Sysprocess_ErrorDataReceived;

                var timer = new Stopwatch();
                timer.Start();

                sysprocess.Start();

                if (!this.useShellExecute)
                {
                    sysprocess.BeginOutputReadLine();
                    sysprocess.BeginErrorReadLine();
                }

                this.Pid = sysprocess.Id;

                // Continues when the process exits or when the timeout ends, whichever comes
                // first.
                await Task.WhenAny(exited.Task, Task.Delay(timeout));

                // If output has already arrived this wait ends at once; otherwise it waits up to
                // 500 ms for the first line.
                await Task.WhenAny(this.firstOutputReceived.Task, Task.Delay(500)); // a little extra time for remaining output to accumulate

                timer.Stop();
                this.RunDuration = timer.Elapsed;

                // Still running means the timeout ended first. The whole process tree is killed,
                // TimedOut is set and ExitCode stays null.
                if (!sysprocess.HasExited)
                {
                    this.TimedOut = true;
                    sysprocess.Kill(true);
                }
                else
                {
                    // The parameterless WaitForExit also waits for the redirected streams to be
                    // fully read. It blocks, so it runs on the thread pool.
                    await Task.Run(() => sysprocess.WaitForExit()); // the redirected output still on its way
                    this.ExitCode = sysprocess.ExitCode;
                }

                Task[] logged;
                // The list is copied under the lock so the handlers cannot change it while the
                // tasks are awaited.
                lock (this.logTasks) logged = this.logTasks.ToArray();
                await Task.WhenAll(logged);

                sysprocess.Close();
            }
            catch (Exception ex)
            {
                // Every failure, including a second call, a failed start or a failed callback
                // task, reaches the caller as a StartJobException.
                throw new StartJobException(ex);
            }
            finally
            {
                semaphore.Release();
            }
        }

        private void Sysprocess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Empty lines, and the null that marks the end of the stream, are skipped and do not
            // advance the index.
            if (!string.IsNullOrEmpty(e.Data))
            {
                this.output.AppendLine(e.Data);

                if (this.onStdout != null)
                {
                    // The callback runs on the event thread; only its returned task is tracked,
                    // and RunAsync awaits it.
                    lock (this.logTasks) this.logTasks.Add(this.onStdout(this.stdoutIndex, e.Data));
                }

                Interlocked.Increment(ref this.stdoutIndex);

                if (this.firstOutputReceived.Task.Status != TaskStatus.RanToCompletion)
                {
                    this.firstOutputReceived.TrySetResult(true);
                }
            }
        }

        private void Sysprocess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                this.error.AppendLine(e.Data);

                if (this.onStderr != null)
                {
                    lock (this.logTasks) this.logTasks.Add(this.onStderr(this.stderrIndex, e.Data));
                }

                Interlocked.Increment(ref this.stderrIndex);

                if (this.firstOutputReceived.Task.Status != TaskStatus.RanToCompletion)
                {
                    this.firstOutputReceived.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier callback; it applies only to lines that arrive after it is set.
        /// </summary>
        public void OnStdOut(Func<int, string, Task> log)
        {
            this.onStdout = log;
        }

        public void OnStdErr(Func<int, string, Task> log)
        {
            this.onStderr = log;
        }
    }
}
