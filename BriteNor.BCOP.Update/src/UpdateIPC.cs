/*
 * Passes a DTO to a newly started process or service over a one-way named pipe. The pipe server
 * opens first, then the child starts, then the server waits up to 15 seconds for a connection
 * before writing the DTO as UTF-8 JSON. ReadDto is the matching client side: it connects by pipe
 * name and deserializes one DTO. If no connection arrives, a TimeoutException is thrown, and its
 * message depends on whether the child has already exited or stopped.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using TimeoutException = System.TimeoutException;

namespace BriteNor.BCOP.Update;

public static class UpdateIPC
{
    /// <summary>
    /// 1000 × 15 = 15,000 ms. It bounds the server's wait and is ReadDto's default connect timeout.
    /// </summary>
    private const int PIPE_TIMEOUT = 1000 * 15;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Process StartProcessAndSendDto<T>(ProcessStartInfo processStartInfo, T dto, string pipeName = "update") where T : new()
    {
        Process proc;

        // The server exists before the child starts, so the child can connect as soon as it runs.
        // Leaving the using block closes the pipe after the write.
        using (var pipeServerStream = new NamedPipeServerStream(pipeName, PipeDirection.Out, maxNumberOfServerInstances: 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous))
        {
            // A null from Process.Start means no new process was started.
            proc = Process.Start(processStartInfo) ?? throw new ProcessStartFailedException(processStartInfo);

            IAsyncResult? asyncResult = pipeServerStream.BeginWaitForConnection(null, null);

            // Blocks the calling thread up to PIPE_TIMEOUT. True means a client connected.
            if (asyncResult.AsyncWaitHandle.WaitOne(PIPE_TIMEOUT))
            {
                // Completes the connection and surfaces any error from the wait.
                pipeServerStream.EndWaitForConnection(asyncResult);

                // Serialize the C# object to JSON
                string jsonString = JsonSerializer.Serialize(dto);

                // Convert the JSON string to a byte array
                byte[] buffer = Encoding.UTF8.GetBytes(jsonString);

                // The client reads the JSON until the server closes the pipe when this block ends.
                pipeServerStream.Write(buffer);
            }
            else if (proc.HasExited)
            {
                // The exit code is interpreted as an HRESULT to name the failure in the exception
                // message; a code that is no failure HRESULT, such as 0 or 1, names no type.
                var hresult = proc.ExitCode;
                // ExitCode is read first because the process is released here and never returned.
                proc.Dispose();
                var exception = Marshal.GetExceptionForHR(hresult);
                var exceptionType = exception?.GetType();

                // Only an exact COMException, the fallback for unrecognised failure codes, gets
                // the message about the updater not starting. A recognised code has its exception
                // type named instead.
                if (exceptionType == typeof(COMException))
                {
                    throw new TimeoutException("The updater executable exited before requesting/retrieving instructions. This usually means the updater executable couldn't be started properly at all. A possible cause for this could a missing .NET runtime version.");
                }
                else
                {
                    throw new TimeoutException($"The {nameof(NamedPipeServerStream)} timed out waiting for a named pipe connection, but the process has exited with exit code: {hresult} ({exceptionType?.FullName})");
                }
            }
            else
            {
                // The caller never gets the process, so it is stopped and released here.
                proc.Kill();
                proc.Dispose();
                throw new TimeoutException($"The {nameof(NamedPipeServerStream)} timed out waiting for a named pipe connection.");
            } 
        }

        // Reached only after a successful write. The caller now owns the process and must dispose
        // it.
        return proc;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static ServiceController StartServiceAndSendDto<T>(string serviceName, T dto, string pipeName = "update") where T : new()
    {
        // Created by name only; Start throws if the service can't be started.
        ServiceController controller = new(serviceName);

        // Create a named pipe server
        using (var pipeServerStream = new NamedPipeServerStream(pipeName, PipeDirection.Out, maxNumberOfServerInstances: 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous))
        {
            // Start doesn't wait for the Running state, so the pipe connection below is the first
            // sign the service is up.
            controller.Start();

            IAsyncResult? asyncResult = pipeServerStream.BeginWaitForConnection(null, null);

            if (asyncResult.AsyncWaitHandle.WaitOne(PIPE_TIMEOUT))
            {
                pipeServerStream.EndWaitForConnection(asyncResult);

                // Serialize the C# object to JSON
                string jsonString = JsonSerializer.Serialize(dto);

                // Convert the JSON string to a byte array
                byte[] buffer = Encoding.UTF8.GetBytes(jsonString);

                pipeServerStream.Write(buffer);
            }
            else if (controller.Status == ServiceControllerStatus.Stopped)
            {
                // The controller is not stopped here or on the plain timeout below.
                throw new TimeoutException($"The {nameof(NamedPipeServerStream)} timed out waiting for a named pipe connection, but the service has already stopped.");
            }
            else
            {
                throw new TimeoutException($"The {nameof(NamedPipeServerStream)} timed out waiting for a named pipe connection.");
            }
        }

        // Reached only after a successful write. The caller owns the controller and must dispose
        // it.
        return controller;
    }

    /// <summary>
    /// Connects to the pipe on the local machine (".") and throws TimeoutException if no server
    /// appears within pipeTimeout milliseconds.
    /// </summary>
    public static T ReadDto<T>(string pipeName, int pipeTimeout = PIPE_TIMEOUT) where T : new()
    {
        // Create a named pipe client
        using (NamedPipeClientStream pipeClient = new(".", pipeName, PipeDirection.In, PipeOptions.Asynchronous))
        {
            pipeClient.Connect(pipeTimeout);

            // Reads until the server closes the pipe. A JSON null body throws the generic
            // exception.
            return JsonSerializer.Deserialize<T>(pipeClient)
                ?? throw new Exception("Failed to read the update details from the pipe stream.");
        }
    }
}
