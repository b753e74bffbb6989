/*
 * Asks an already running AssemblySuite process in the same session to open a file by sending a
 * one-line request over that process's named pipe and reading a one-line reply. The three-valued
 * result follows the reply: true for OK, false for NO, and null for CANCEL or anything else.
 * Finding no running process gives false, and any exception is logged and also gives false.
 */
namespace AssemblySuite.Elevator.Utilities
{
    using AssemblySuite.Elevator.Common;
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Linq;

    /// <summary>
    /// Named Pipe Client
    /// </summary>
    public class NamedPipeClient
    {
        private readonly Logger logger;

        public NamedPipeClient(Logger logger)
        {
            this.logger = logger;
        }

        public bool? QueryAppInstanceToLoadProject(string filePath)
        {
            try
            {
                // Picks the most recently started AssemblySuite process of this session.
                var sessionId = Process.GetCurrentProcess().SessionId;
                var firstAssemblySuite = Process.GetProcessesByName("AssemblySuite")
                    .Where((p) => p.SessionId == sessionId)
                    .OrderByDescending((p) => p.StartTime)
                    .FirstOrDefault();

                if (firstAssemblySuite != null)
                {
                    // The pipe name ends in the target's process id; for example, process 4242 is
                    // reached at AssemblySuiteOpenFilePipe4242.
                    using (var pipeClient = new NamedPipeClientStream(".", "AssemblySuiteOpenFilePipe" + firstAssemblySuite.Id,
                        PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        // Waits at most one second for the server end to accept the connection.
                        pipeClient.ConnectAsync((int) TimeSpan.FromSeconds(1).TotalMilliseconds).Wait();

                        using (var reader = new System.IO.StreamReader(pipeClient))
                        using (var writer = new System.IO.StreamWriter(pipeClient))
                        {
                            // AutoFlush pushes the request through the pipe before the blocking
                            // read below waits for the reply.
                            writer.AutoFlush = true;
                            writer.WriteLineAsync($"LOAD_FILE:{filePath}").Wait();

                            // A null line, as when the server closes the pipe without answering,
                            // falls to the default case and yields null.
                            var result = reader.ReadLineAsync().Result;

                            switch (result)
                            {
                                case "OK":
                                    return true;
                                case "NO":
                                    return false;
                                case "CANCEL":
                                default:
                                    return null;
                            }
                        }
                    }
                }

                return false;
            }
            catch (TimeoutException te)
            {
                logger.Log("QueryAppInstance Timeout: " + te.Message);
                return false;
            }
            catch (System.IO.IOException ioe)
            {
                logger.Log("QueryAppInstance IO Exception: " + ioe.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Log("QueryAppInstance Exception: " + ex.Message);
                return false;
            }
        }
    }
}
