/*
 * Runs a command line through cmd.exe as a child process and handles its output. The constructor
 * sets up the process and hooks the stdout and stderr handlers. Execute starts it and, when
 * waiting, applies an optional timeout, polls an optional external log, waits for exit and checks
 * the exit code. Dispose unhooks the handlers and releases everything. Output lines arrive on
 * event threads and go into a buffer or to the logger, while error lines always go to the logger.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Debug = System.Diagnostics.Debug;
using ManagedProcess = System.Diagnostics.Process;

namespace ProjenyLib.Util
{
    /// <summary>
    /// By default the process runs without waiting, without throwing, and with no timeout or
    /// external log. FixOptions later turns WaitForExit on for any setting that needs the process
    /// to finish.
    /// </summary>
    class ExecuteOptions
    {
        public string WorkingDirectory = String.Empty;
        public bool ShowWindow = false;
        public bool ReturnOutput = false;
        public bool ThrowOnError;
        public bool WaitForExit;

        // Force output of process
        public bool OutputAll;

        /// <summary>
        /// Zero or less means no time limit; 2.5 means 2500 ms.
        /// </summary>
        public float TimeoutInSeconds = 0;

        /// <summary>
        /// The path is handed to an ExternalLogReader that is ticked while waiting; empty means no
        /// external log.
        /// </summary>
        public string ExternalLogPath = String.Empty;
    }

    class ProcessExecutor : IDisposable
    {
        Logger _logger;
        ManagedProcess _process;
        string _commandLine;
        StringBuilder _outputStr;
        ExecuteOptions _options;
        /// <summary>
        /// The reader exists only during a waiting Execute and is set back to null after its final
        /// tick.
        /// </summary>
        ExternalLogReader _externaLogReader;

        public ProcessExecutor(Logger logger, string commandLine, ExecuteOptions options = null)
        {
            _logger = logger;
            _commandLine = commandLine;
            // A null options argument gets defaults; a passed object is the same one FixOptions
            // changes in place.
            _options = options ?? new ExecuteOptions();

            FixOptions();

            _process = new ManagedProcess();
            _process.StartInfo.WorkingDirectory = _options.WorkingDirectory;

            // The following allows us to cmd commands (eg. echo, dir)
            _process.StartInfo.FileName = "cmd.exe";
            // The command is wrapped in quotes after /C, so cmd runs the whole line and then
            // exits; the shell, not this class, splits it into a program and arguments.
            _process.StartInfo.Arguments = "/C \" " + commandLine + " \"";

            // Redirection requires UseShellExecute to be false; without the redirects the data
            // events below would not fire.
            _process.StartInfo.RedirectStandardOutput = true;
            _process.StartInfo.RedirectStandardError = true;
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.CreateNoWindow = !_options.ShowWindow;
            _process.StartInfo.WindowStyle = _options.ShowWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;

            // The handlers only start receiving lines after BeginOutputReadLine and
            // BeginErrorReadLine in Execute.
            _process.OutputDataReceived += Cmd_OutputDataReceived;
            _process.ErrorDataReceived += Cmd_ErrorDataReceived;
        }

        /// <summary>
        /// Every option that is handled only inside the waiting branch of Execute forces a wait.
        /// Without this, Output could be read while lines are still arriving, and a timeout or
        /// external log would do nothing.
        /// </summary>
        void FixOptions()
        {
            if (_options.ReturnOutput)
            {
                _options.WaitForExit = true;
            }

            if (_options.TimeoutInSeconds > 0)
            {
                _options.WaitForExit = true;
            }

            if (_options.ExternalLogPath.IsValid())
            {
                _options.WaitForExit = true;
            }
        }

        /// <summary>
        /// -1 is returned both for an unfinished process and for a real exit code of -1.
        /// </summary>
        public int ExitCode
        {
            get
            {
                if (_process?.HasExited ?? false)
                {
                    return _process.ExitCode;
                }

                return -1;
            }
        }

        public string Output
        {
            get
            {
                // Output is only buffered when ReturnOutput is set. The buffer is created on the
                // first non-empty line, so a command that prints nothing gives an empty string.
                Assert.That(_options.ReturnOutput);
                return _outputStr == null ? String.Empty : _outputStr.ToString();
            }
        }

        /// <summary>
        /// Without WaitForExit this returns right after starting, the exit code goes unchecked, and
        /// lines keep reaching the handlers until the process ends or Dispose runs.
        /// </summary>
        public void Execute()
        {
            _process.Start();
            // The async reads must begin after Start.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            if (_options.WaitForExit)
            {
                if (_options.ExternalLogPath.IsValid())
                {
                    // The reader is created before the timed wait but is only ticked in the
                    // polling loop below, so with a timeout the log is read after the timed wait
                    // ends.
                    _externaLogReader = new ExternalLogReader(_logger, _options.ExternalLogPath);
                }

                if (_options.TimeoutInSeconds > 0)
                {
                    // A process still running when the timeout ends is killed with the commands
                    // it started, so the loop and the wait below end. Example: 2.5 s gives 2500 ms.
                    var timeoutMilliseconds = (int)Math.Truncate(_options.TimeoutInSeconds * 1000);
                    if (!_process.WaitForExit(timeoutMilliseconds))
                    {
                        _logger.Error(string.Format("Process timed out: CommandLine={0}", _commandLine));
                        try
                        {
                            _process.Kill(true);
                        }
                        catch (InvalidOperationException)
                        {
                            // The process exited on its own just after the timeout.
                        }
                    }
                }

                // Polling every 250 ms lets the external log be read while the process runs.
                while (!_process.HasExited)
                {
                    if (_externaLogReader != null)
                    {
                        _externaLogReader.Tick();
                    }

                    Thread.Yield();
                    Thread.Sleep(250);
                }

                // The parameterless wait also blocks until the redirected streams reach their end,
                // so every output line has been handled before the exit code and Output are read.
                _process.WaitForExit();

                if (_externaLogReader != null)
                {
                    // A last tick picks up lines written between the final poll and the exit.
                    _externaLogReader.Tick();
                    _externaLogReader.Dispose();
                    _externaLogReader = null;
                }

                // This is only reached when waiting, so ThrowOnError has no effect on a run that
                // does not wait.
                CheckExitCode();
            }
        }

        void CheckExitCode()
        {
            var success = _process.ExitCode == 0;

            if (!success)
            {
                _logger.Error(string.Format("Process failed: ExitCode={0} CommandLine={1}", _process.ExitCode, _commandLine));

                // Buffered output is logged for context; with ReturnOutput off, the lines were
                // already logged as they arrived.
                if (_options.ReturnOutput && _outputStr != null)
                {
                    _logger.Error(string.Format("Process failed: Output={0}", _outputStr));
                }

                if (_options.ThrowOnError)
                {
                    throw new ProjenyException("Process failed.");
                }
            }
        }

        public void Dispose()
        {
            if (_process != null)
            {
                // The handlers are unhooked before the process is released.
                _process.OutputDataReceived -= Cmd_OutputDataReceived;
                _process.ErrorDataReceived -= Cmd_ErrorDataReceived;
                _process.Dispose();
            }

            // Execute normally clears the reader; this covers an Execute that left early through
            // an exception.
            if (_externaLogReader != null)
            {
                _externaLogReader.Dispose();
                _externaLogReader = null;
            }
        }

        void Cmd_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Null data marks the end of the stream, and blank lines are dropped.
            if (String.IsNullOrEmpty(e.Data))
            {
                return;
            }

            // Stderr lines are logged as errors in every mode and never reach the Output buffer.
            _logger.Error(e.Data);
        }

        void Cmd_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (String.IsNullOrEmpty(e.Data))
            {
                return;
            }

            if (_options.ReturnOutput)
            {
                if (_outputStr == null)
                {
                    _outputStr = new StringBuilder();
                }

                // Lines are joined with a newline between them and none at the end. For example,
                // 'a', '', 'b' gives 'a' + NewLine + 'b', because the blank line was skipped.
                if (_outputStr.Length > 0)
                {
                    _outputStr.Append(Environment.NewLine);
                }
                _outputStr.Append(e.Data);
            }
            else
            {
                // OutputAll raises stdout lines from Noise to Info level.
                if (_options.OutputAll)
                {
                    _logger.Info(e.Data);
                }
                else
                {
                    _logger.Noise(e.Data);
                }
            }
        }
    }
}
