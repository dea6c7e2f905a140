/*
 * Finds or starts a Unity editor for a project and talks to it over UDP through a MessageQueue,
 * using text commands and binary blobs. Connect first listens on a multicast group for an editor
 * that broadcasts the same project path, and launches one only if none answers quickly.
 * DockerConnect builds and runs a container instead, then repeats a CONNECT/ACK handshake until
 * the container answers. Both paths record the process they started in a box held per connect
 * call, so Dispose can kill it later. Once connected, each request method sends its command and
 * arguments, then reads the replies in the fixed order the editor sends them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using UnityEngine;
using ModestTree;

namespace ModestTree.Pipeline
{
    // represents a connection object that controls the a unity instance
    public class UnityCommunicationClient : IDisposable
    {
        /// <summary>
        /// Static, so whichever Connect ran last decides which executable LaunchUnityProcess
        /// starts.
        /// </summary>
        static string _exePath;
        /// <summary>
        /// Set by DockerConnect and read by every docker command that follows it; shared by all
        /// clients in the process.
        /// </summary>
        static string _dockerPath;
        static string _dockerFolderPath;
        /// <summary>
        /// The next three hold ready-made docker run flags, or "" when not requested; StartInvoke
        /// drops empty arguments, so an unset limit adds nothing to the command line.
        /// </summary>
        static string _dockerCpuCount;
        static string _dockerOomKill;
        static string _dockerMemoryLimit;
        /// <summary>
        /// Each Connect gets its own box, which flows down its own calls, so a client is handed only
        /// the process that its own connect started.
        /// </summary>
        static readonly AsyncLocal<StrongBox<Process>> _lastStartedProcess = new AsyncLocal<StrongBox<Process>>();

        /// <summary>
        /// Cleared only by KillConnection(false), which tells Dispose to leave the editor running
        /// after the connection closes.
        /// </summary>
        bool _killUnity;
        bool _isBatchMode;

        /// <summary>
        /// Taken from the editor's own broadcast, not from the batchmode argument, so a reused
        /// editor reports how it was actually started. It is always true for docker clients.
        /// </summary>
        public bool IsBatchMode
        {
            get { return _isBatchMode; }
        }

        public static readonly Guid ProjectProductionKey = Guid.Parse("2c8fd6e9-3915-460d-8466-e3e48d68d8c6");
        /// <summary>
        /// Used as an IOControl code on the docker socket with a four-byte zeroed input; on Windows
        /// this stops ICMP port-unreachable replies from surfacing as connection-reset errors on
        /// later receives.
        /// </summary>
        public const int SIO_UDP_CONNRESET = -1744830452;
        /// <summary>
        /// The short timeout bounds the probe for an editor that is already running; the long one
        /// bounds the wait for a freshly launched editor to broadcast.
        /// </summary>
        static TimeSpan _listenTimeout = TimeSpan.FromSeconds(2);
        static TimeSpan _launchUnityTimeout = TimeSpan.FromHours(8);
        /// <summary>
        /// An editor's broadcast is received by binding this port on every local address and
        /// joining this multicast group.
        /// </summary>
        static IPAddress _multicastAddress = IPAddress.Parse("239.0.0.222");
        static int _broadcastListeningPort = 8889;
        /// <summary>
        /// One image tag shared by removal, build and run; container names get a per-process suffix
        /// in GetUnityDockerPort.
        /// </summary>
        static readonly string _mtImageName = "mtimage";
        static readonly string _mtContainerName = "mtcontainer";
        /// <summary>
        /// The process this client may kill on Dispose; null when an existing editor was reused.
        /// </summary>
        Process _process;

        /// <summary>
        /// Each call gets a fresh box first, so it cannot pick up a process started by another
        /// connect. The client's process is whatever StartInvoke last wrote into that box during
        /// the call.
        /// </summary>
        public static async Task<UnityCommunicationClient> Connect(string exePath, string projectPath, bool batchmode = true, bool reducePriority = false)
        {
            _exePath = exePath;
            // A new box, so that a process started by an earlier or a concurrent call is not
            // handed to this client when an existing editor is reused.
            _lastStartedProcess.Value = new StrongBox<Process>();
            UnityCommunicationProtocol.ServerBroadcast unityServer =
                await GetUnityServerPort(projectPath, batchmode, reducePriority);
            // Null means the launched editor exited before any matching broadcast arrived, which
            // is usually a failed startup.
            if (unityServer == null)
            {
                throw new PipelineException("Unity failed to launch, check Unity project for compile errors");
            }

            Log.Info("UnityCommunicationClient connected to project at '{0}' on RecvPort '{1}' and SendPort '{2}'", projectPath, unityServer.RecvPort, unityServer.SendPort);
            // When the quick listen found a running editor, nothing was started, the box stays
            // empty, and the client gets a null process.
            return new UnityCommunicationClient(unityServer.RecvPort, unityServer.SendPort, projectPath, unityServer.Batchmode, _lastStartedProcess.Value.Value);
        }

        /// <summary>
        /// Filled from two replies to EXPORT: the full path first, then the export name.
        /// </summary>
        public class ExportResult
        {
            public string ExportName;
            public string FullPath;
        };

        /// <summary>
        /// Turns each optional limit into a docker run flag or "", then hands off to
        /// GetUnityDockerPort. Unlike Connect, this returns the finished client directly.
        /// </summary>
        public static async Task<UnityCommunicationClient> DockerConnect(string dockerPath, string dockerFolderPath, string projectPath, string cpuLimit, string oomKill, string memoryLimit, bool reducePriority = false)
        {
            _dockerPath = dockerPath;
            _dockerFolderPath = dockerFolderPath;
            _lastStartedProcess.Value = new StrongBox<Process>();

            if (string.IsNullOrEmpty(cpuLimit))
            {
                _dockerCpuCount = "";
            }
            else
            {
                // For cpuLimit "2" this yields --cpus="2".
                _dockerCpuCount = "--cpus=" + '"' + cpuLimit  + '"';
            }

            // Empty or "enable" adds no flag; any other word is appended, so "disable" becomes
            // --oom-kill-disable.
            if (string.IsNullOrEmpty(oomKill) || oomKill.Equals("enable"))
            {
                _dockerOomKill = "";
            }
            else
            {
                _dockerOomKill = "--oom-kill-" + oomKill;
            }

            if (string.IsNullOrEmpty(memoryLimit))
            {
                _dockerMemoryLimit = "";
            }
            else
            {
                _dockerMemoryLimit = "--memory=" + '"' + memoryLimit + '"';
            }

            return await GetUnityDockerPort(projectPath, reducePriority);
        }

        /// <summary>
        /// Tries the broadcast listener briefly, then launches the editor and races its exit
        /// against a second, long listen on the same socket. Returns null only when the editor
        /// process exits first.
        /// </summary>
        static async Task<UnityCommunicationProtocol.ServerBroadcast> GetUnityServerPort(
            string projectPath, bool batchmode, bool reducePriority)
        {
            using (var client = CreateBroadcastListener())
            {
                //first quickly listen for one, maybe it was launched by another me thread
                var result = await ListenForUnityServerPort(client, projectPath, _listenTimeout, batchmode);
                if (result != null)
                {
                    return result;
                }

                //that didn't work, launch it
                Task<int> unityProcess = LaunchUnityProcess(reducePriority, projectPath, batchmode);
                // Listening starts right after the launch on the already-bound socket, so an early
                // broadcast from the new editor is still queued and not lost.
                Task<UnityCommunicationProtocol.ServerBroadcast> listenForServerProcess =
                    ListenForUnityServerPort(client, projectPath, _launchUnityTimeout, batchmode);

                //listen for either the launch or the result to complete
                Task finishedTask = await Task.WhenAny(unityProcess, listenForServerProcess);

                // The editor exiting before it broadcast counts as a failed launch; Connect turns
                // this null into an exception.
                if (finishedTask == unityProcess)
                {
                    return null;
                }
                else if (finishedTask == listenForServerProcess)
                {
                    //we can dispose our listener now
                    return listenForServerProcess.Result;
                }
                else
                {
                    throw Assert.CreateException();
                }
            }
        }

        /// <summary>
        /// Checks that docker responds, removes any old image, rebuilds it, runs a container and
        /// learns the host port it published. It then repeats CONNECT until an ACK comes back or
        /// the container stops. The returned client reuses the handshake socket for both sending
        /// and receiving.
        /// </summary>
        static async Task<UnityCommunicationClient> GetUnityDockerPort(string projectPath, bool reducePriority)
        {
            Process thisProc = Process.GetCurrentProcess();
            // Process name "Pipeline" with id 4120 gives "mtcontainerPipeline4120", so separate
            // host processes do not share a container name.
            string containerFullName = _mtContainerName + thisProc.ProcessName + thisProc.Id;
           
            if(await CheckForDockerDaemon(reducePriority) != 0)
            {
                throw Assert.CreateException("docker daemon isn't running, or the application doesn't have permissions.");
            }

            // Its exit code is not checked, so a missing image does not stop the rebuild.
            await RemoveDockerImages(reducePriority, true);

            int buildExitCode = await BuildDockerContainer(reducePriority, projectPath);

            if(buildExitCode != 0)
            {
                throw Assert.CreateException($"docker build failure with exist code {buildExitCode}");
            }

            int remotePort;
            // The port comes back through the out parameter; the awaited task is the docker run -d
            // process, which ends once the container has started.
            await LaunchDockerProcess(reducePriority, projectPath, containerFullName, out remotePort);
            
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Loopback, remotePort);
            UdpClient remoteConnection = new UdpClient();

            // Set before Connect, so a CONNECT sent before the container's server is listening
            // does not break the receives on the thread below.
            remoteConnection.Client.IOControl((IOControlCode)SIO_UDP_CONNRESET, new byte[4], null);
            remoteConnection.Connect(remoteEndPoint);

            IPEndPoint connectionFound = null;
            // Receive blocks, so the ACK wait runs on its own thread while this thread keeps
            // sending CONNECT and checking the container.
            Thread serverResponseHandler = new Thread(() => {
                OnResponse(remoteConnection, x => {
                    connectionFound = x;
                }
                );
            });
            serverResponseHandler.Start();
            //need to verify we have a connection:
            while (connectionFound == null)
            {
                // Resent every 500 ms, because UDP may drop datagrams sent before the server
                // inside the container is ready.
                var response = MessageQueue.Item.Write(new MessageQueue.Item() { Index = 0, Payload = "CONNECT", NextSendTime = DateTime.Now });

                remoteConnection.Send(response, response.Length);
                Thread.Sleep(500);

                // Without this check the loop would never end if the container died before
                // answering.
                if (!ContainerExistsAndIsRunning(reducePriority, containerFullName))
                {
                    serverResponseHandler.Abort();
                    remoteConnection.Client.Disconnect(true);
                    remoteConnection.Close();
                    remoteConnection.Dispose();
                    throw new PipelineException("The docker container closed before making a connection.");
                }
            }

            IPEndPoint localEndPoint = remoteConnection.Client.LocalEndPoint as IPEndPoint;
            if(localEndPoint == null)
            {
                throw new PipelineException("remote connection library broke, and local end point is no longer considered an IPEndPoint.");
            }

            // The socket's local port becomes RecvPort and the published host port becomes
            // SendPort; one UdpClient serves both roles.
            return new UnityCommunicationClient(localEndPoint, remoteConnection, remoteEndPoint, remoteConnection, projectPath, true, _lastStartedProcess.Value.Value);
        }

        /// <summary>
        /// Blocks until a datagram whose payload is "ACK" arrives, then reports the sender's
        /// endpoint once and returns. Any exception from a receive or a parse is dropped and the
        /// loop waits for the next datagram.
        /// </summary>
        static void OnResponse(UdpClient remoteUDPClient, Action<IPEndPoint> onResponse)
        {
            while (true)
            {
                try
                {
                    // Filled by Receive with the endpoint the datagram came from.
                    IPEndPoint box = null;
                    var result = MessageQueue.Item.Read(remoteUDPClient.Receive(ref box));
                    if (result.Payload == "ACK")
                    {
                        onResponse(box);
                        break;
                    }
                }
                catch (Exception)
                {
                  
                }
            }
        }

        /// <summary>
        /// Lists the names of running containers and tests whether the output contains the given
        /// name as a substring.
        /// </summary>
        static bool ContainerExistsAndIsRunning(bool reducedPriority, string name)
        {
            var result = RunCommand(reducedPriority, false, _dockerPath, "ps", "--format", "\"{{.Names}}\"");
            return result.Contains(name);
        }

        /// <summary>
        /// Reads broadcasts until one names the same project, as judged by PathComparer, or the
        /// time runs out. Broadcasts from editors of other projects are skipped without ending the
        /// wait.
        /// </summary>
        static async Task<UnityCommunicationProtocol.ServerBroadcast> ListenForUnityServerPort(UdpClient client,
            string projectPath, TimeSpan timeout, bool batchmode = true)
        {
            var endTime = DateTime.Now + timeout;

            while (true)
            {
                // The remaining time is recomputed on each pass and clamped at zero; with a 2 s
                // timeout and 1.5 s already spent on skipped broadcasts, the next wait gets 0.5 s.
                var response = await RecieveNextBroadcast(client, TimeSpan.FromTicks(Math.Max(0, (endTime - DateTime.Now).Ticks)));
                if (response != null)
                {
                    //if its not our connection we wait for another connection
                    if (!PathComparer.Instance.Equals(response.Path, projectPath))
                    {
                        continue;
                    }
                    else
                    {
                        // The listener is disposed here on a match, so it must not be reused after
                        // a non-null result.
                        client.Dispose();
                        return response;
                    }
                }
                else
                {
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the editor on the project and has it run ExportHelper.OpenUnityConnection, with
        /// its log written to "unity log.txt" in the project folder. The returned task completes
        /// with the editor's exit code.
        /// </summary>
        static Task<int> LaunchUnityProcess(bool reducePriority, string projectPath, bool batchmode)
        {
            string logPath = PathUtil.GetFullPath(projectPath, "unity log.txt");
            if (batchmode)
            {
                // Paths are wrapped in quotes because StartInvoke joins arguments with single
                // spaces, and a path containing spaces would otherwise split into several
                // arguments.
                return StartInvoke(reducePriority, false, _exePath, "-batchmode", "-projectPath", '"' + projectPath + '"',
                    "-executeMethod", "ExportHelper.OpenUnityConnection", "-logFile", '"' + logPath + '"');
            }
            return StartInvoke(reducePriority, false, _exePath, "-projectPath", '"' + projectPath + '"',
                "-executeMethod", "ExportHelper.OpenUnityConnection", "-logFile", '"' + logPath + '"');
        }

        /// <summary>
        /// Runs docker ps; a non-zero exit code is treated by the caller as a daemon that is not
        /// running or not reachable.
        /// </summary>
        static Task<int> CheckForDockerDaemon(bool reducePriority)
        {
            return StartInvoke(reducePriority, true, _dockerPath, "ps");
        }

        /// <summary>
        /// Does nothing unless removeImage is true. The exit code is discarded, so removing an
        /// image that does not exist is harmless here.
        /// </summary>
        static async Task RemoveDockerImages(bool reducePriority, bool removeImage = false)
        {
            if (removeImage)
            {
                await StartInvoke(reducePriority, true, _dockerPath, "image", "rm", _mtImageName);
            }
        }

        /// <summary>
        /// Builds the image without cache from the Dockerfile in the docker folder, passing the
        /// project path and the connection settings as build arguments. The caller treats any
        /// non-zero exit code as a build failure.
        /// </summary>
        static Task<int> BuildDockerContainer(bool reducePriority, string projectPath)
        {
            return StartInvoke(reducePriority, true, _dockerPath, "build", "-q",
                "--no-cache",
                "--build-arg", $"address=172.18.12.6",
                "--build-arg", $"port=54321",
                "--build-arg", $"unity=2019.4.40f1",
                "--build-arg", $"projectPath={projectPath}",
                "-f", PathUtil.Combine(_dockerFolderPath, "Dockerfile"),
                 "-t", _mtImageName,
                _dockerFolderPath
                );
        }

        /// <summary>
        /// Starts the container detached with all exposed ports published and the project
        /// bind-mounted at the same path. It then polls docker ps every 500 ms until the
        /// container's ports column is non-empty and parses the host port out of it. The out value
        /// is set before the task is returned.
        /// </summary>
        private static Task<int> LaunchDockerProcess(bool reducePriority, string projectPath, string containerName, out int remote)
        {
            string junctionVolume1Operator = "";
            string junctionVolume1 = "";
            string junctionVolume2Operator = "";
            string junctionVolume2 = "";
            string junctionVolume3Operator = "";
            string junctionVolume3 = "";

            // Backslash separators tie these mount paths to Windows hosts.
            string path = projectPath + @"\Assets\Content";
            string mount1;
            if (GetJunctionOrPathMount(path, path, out mount1))
            {
                junctionVolume1Operator = "-v";
                junctionVolume1 = mount1;
            }
            string path2 = projectPath + @"\Packages";
            string mount2;
            if (GetJunctionOrPathMount(path2, path2, out mount2))
            {
                junctionVolume2Operator = "-v";
                junctionVolume2 = mount2;
            }
            string path3 = projectPath + @"\ProjectSettings";
            string mount3;
            if (GetJunctionOrPathMount(path3, path3, out mount3))
            {
                junctionVolume3Operator = "-v";
                junctionVolume3 = mount3;
            }

            // Created in advance so the directory exists on the host before it is bind-mounted at
            // the same path for exported bundles.
            string assetBundlePathUnity = projectPath + @"\AssetBundles";

            if (!PathUtil.PathExists(assetBundlePathUnity))
            {
                PathUtil.CreateDirectory(assetBundlePathUnity);
            }

            string assetBundlePathExport = assetBundlePathUnity + ":" + assetBundlePathUnity;

            // A folder with no mount leaves its "-v" and value as "", which StartInvoke drops, so
            // no bare -v reaches docker.
            var task = StartInvoke(reducePriority, true, _dockerPath, "run", "-d", _dockerCpuCount, _dockerOomKill, _dockerMemoryLimit,  "--rm", "--publish-all",
            "-v", projectPath + ":" + projectPath,
            junctionVolume1Operator, junctionVolume1,
            junctionVolume2Operator, junctionVolume2,
            junctionVolume3Operator, junctionVolume3,
            "-v", assetBundlePathExport,
            "--name", containerName, "-t", _mtImageName);
            string outPut = null;

            // Loops until docker reports ports for this container name; nothing bounds the wait.
            while (String.IsNullOrEmpty(outPut))
            {
                Thread.Sleep(500);
                outPut = RunCommand(reducePriority, false, _dockerPath, "ps", "--filter", "name=" + containerName, "--format", "\"{{.Ports}}\"");
            }
           

            // Only the first mapping in the ports text is used.
            remote =  ParseDockerRemoteAddress(outPut);

            return task;
        }

        /// <summary>
        /// Builds a docker -v value that maps a folder to the same path inside the container. For a
        /// junction the host side is its target, since the junction itself cannot be bind-mounted.
        /// Example: C:\P\Packages pointing at D:\Src\Packages gives
        /// "D:\Src\Packages:C:\P\Packages". Returns false with "" when neither a junction nor a
        /// folder exists.
        /// </summary>
        static bool GetJunctionOrPathMount(string junction, string path, out string mount)
        {
            if(JunctionPoint.Exists(junction))
            {
                mount = JunctionPoint.GetTarget(junction) + ":" + junction;
                return true;
            }
            else if(Directory.Exists(path))
            {
                mount = path + ":" + path;
                return true;
            }
            mount = "";
            return false;
        }

        private static int ParseDockerRemoteAddress(string address)
        {
            try
            {
                return int.Parse(address.Split(new string[] { "->" }, StringSplitOptions.RemoveEmptyEntries).First().Split(':').Last());
            }
            catch(Exception)
            {
                Assert.CreateException("failed to parse docker port address " + address);
            }
            return 0;
        }


        /// <summary>
        /// Returns a UDP socket bound to the broadcast port on every local address and joined to
        /// the multicast group, ready for ReceiveAsync.
        /// </summary>
        static UdpClient CreateBroadcastListener()
        {
            UdpClient client = new UdpClient() { ExclusiveAddressUse = false };

            IPEndPoint receivingIpEndPoint = new IPEndPoint(IPAddress.Any, _broadcastListeningPort);

            // Address reuse lets several listeners in this process or on this machine bind the
            // same port at once, for example two clients connecting at the same time.
            client.Client.SetSocketOption(
                System.Net.Sockets.SocketOptionLevel.Socket,
                System.Net.Sockets.SocketOptionName.ReuseAddress,
                true);
            client.ExclusiveAddressUse = false;

            // The group is joined after binding, because a socket must be bound before it can
            // join.
            client.Client.Bind(receivingIpEndPoint);
            client.JoinMulticastGroup(_multicastAddress);

            return client;
        }

        /// <summary>
        /// Races one receive against a timer. A datagram is parsed as a ServerBroadcast; a timeout
        /// returns null.
        /// </summary>
        static async Task<UnityCommunicationProtocol.ServerBroadcast> RecieveNextBroadcast(
            UdpClient client, TimeSpan timeout)
        {
            var waitTask = Task.Delay(timeout);
            var recieveTask = client.ReceiveAsync();

            Task finished = await Task.WhenAny(waitTask, recieveTask);

            if (finished == recieveTask)
            {
                using (MemoryStream readStream = new MemoryStream(recieveTask.Result.Buffer))
                using (var reader = new BinaryReader(readStream))
                {
                    return UnityCommunicationProtocol.ServerBroadcast.Read(reader);
                }
            }
            else if (finished == waitTask)
            {
                return null;
            }

            throw Assert.CreateException();
        }

        /// <summary>
        /// Starts a process without waiting for it. The returned task completes with the exit code.
        /// Empty arguments are dropped, so optional flags passed as "" leave no gap on the command
        /// line. Every process started here replaces the process in the calling connect's box, which
        /// means the last one that connect launched is what its client will own and may kill.
        /// </summary>
        public static Task<int> StartInvoke(bool reducePriority, bool privileged, string exePath,
            params string[] providedArgs)
        {
            Process process = new Process();
            // Without this flag Exited is never raised and the returned task would never complete.
            process.EnableRaisingEvents = true;

            if (privileged)
            {
                process.StartInfo.Verb = "runas";
            }
            process.StartInfo.FileName = exePath;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.LoadUserProfile = true;
            process.StartInfo.CreateNoWindow = false;

            var argList = new List<string>();
            if (providedArgs != null)
            {
                providedArgs = providedArgs.Except(x => String.IsNullOrEmpty(x)).ToArray();
                argList.AddRange(providedArgs);
            }
            if (argList.Count > 0)
            {
                process.StartInfo.Arguments = string.Join(" ", argList);
            }

            TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

            // Subscribed before Start, so even a process that exits immediately still completes
            // the task.
            process.Exited += (sender, args) =>
            {
                tcs.SetResult(process.ExitCode);
            };

            process.Start();

            // The priority can only be changed once the process is running, hence after Start.
            if (reducePriority)
            {
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }

            // The box is null when this is called outside Connect or DockerConnect; the process is
            // then started but not recorded.
            if (_lastStartedProcess.Value != null)
            {
                _lastStartedProcess.Value.Value = process;
            }

            return tcs.Task;
        }

        /// <summary>
        /// Runs a command to completion and returns its standard output, echoing both output
        /// streams to the console. Unlike StartInvoke it does not record the process in the
        /// connect's box.
        /// </summary>
        static string RunCommand(bool reducePriority, bool privileged, string exePath, params string[] providedArgs)
        {
            Process process = new Process();
            process.StartInfo.FileName = exePath;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            if (privileged)
            {
                process.StartInfo.Verb = "runas";
            }

            var argList = new List<string>();
            if (providedArgs != null)
            {
                providedArgs = providedArgs.Except(x => String.IsNullOrEmpty(x)).ToArray();
                argList.AddRange(providedArgs);
            }
            if (argList.Count > 0)
            {
                process.StartInfo.Arguments = string.Join(" ", argList);
            }

            process.Start();

            if (reducePriority)
            {
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
            }

           // Standard output is read to its end before standard error, and WaitForExit only
           // follows both reads.
           string outPut = process.StandardOutput.ReadToEnd();
            Console.WriteLine(outPut);
            Console.WriteLine(process.StandardError.ReadToEnd());

            process.WaitForExit();

            return outPut;
        }

        static void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            Console.WriteLine(outLine.Data);

        }

        /// <summary>
        /// Opens a queue on the ports announced by the editor and sends CONNECT at once, so a new
        /// client is always connected. It kills its process on Dispose by default.
        /// </summary>
        UnityCommunicationClient(int recvPort, int sendPort, string projectPath, bool batchmode, Process process)
        {
            RecvPort = recvPort;
            SendPort = sendPort;
            ProjectPath = projectPath;
            MessageQueue = new MessageQueue(RecvPort, SendPort);
            MessageQueue.Start();
            _isBatchMode = batchmode;
            _process = process;
            _killUnity = true;
            Connect();
        }

        /// <summary>
        /// Used by the docker path; receivingClient and sendingClient are the same socket there, so
        /// the queue reads and writes through the handshake socket.
        /// </summary>
        UnityCommunicationClient(IPEndPoint receivingEndPoint, UdpClient receivingClient, IPEndPoint sendingEndPoint, UdpClient sendingClient, string projectPath, bool batchmode, Process process)
        {
            RecvPort = receivingEndPoint.Port;
            SendPort = sendingEndPoint.Port;
            ProjectPath = projectPath;
            MessageQueue = new MessageQueue(receivingEndPoint, receivingClient, sendingEndPoint, sendingClient);
            MessageQueue.Start();
            _isBatchMode = batchmode;
            _process = process;
            _killUnity = true;
            Connect();
        }

        public int RecvPort
        {
            get;
            private set;
        }

        public int SendPort
        {
            get;
            private set;
        }

        public string ProjectPath
        {
            get;
            private set;
        }

        public MessageQueue MessageQueue
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds a project whose Assets/Content, Packages and ProjectSettings are junctions into
        /// the source project, so the source is used in place and never copied. The plugin files
        /// are re-synced on every call, even when no junction was rebuilt.
        /// </summary>
        public static void UpdateUnitySymlinkProject(string unityProjectPath, string sourcePath, string contentPath, bool forceRecreate = false)
        {
            if(forceRecreate)
            {
                // With forceRecreate the whole project folder is removed first, so the checks
                // below always rebuild it.
                DeleteProject(unityProjectPath);
            }

            // Do not allow my exporter into this project
            string exporter = "MellevoExporter.dll";
            // A source project containing this DLL anywhere in its tree is rejected before
            // anything is created.
            var files = System.IO.Directory.GetFiles(sourcePath, exporter, SearchOption.AllDirectories);
            if(files.Length != 0)
            {
                throw new PipelineException("Imported Unity project may not contain " + exporter);
            }

            string assetsPath = System.IO.Path.Combine(unityProjectPath, "Assets");
            string tempPath = System.IO.Path.Combine(assetsPath, "Temp");
            string contentOutPath = System.IO.Path.Combine(assetsPath, "Content");
            string packagesPath = System.IO.Path.Combine(unityProjectPath, "Packages");
            string projSettingsPath = System.IO.Path.Combine(unityProjectPath, "ProjectSettings");

            // The folders and links are recreated when the project folder or any of the checked
            // junctions is missing.
            if(
                !System.IO.Directory.Exists(unityProjectPath)
                || !JunctionPoint.Exists(assetsPath)
                || !JunctionPoint.Exists(packagesPath)
                || !JunctionPoint.Exists(projSettingsPath)
                )
            {
                System.IO.Directory.CreateDirectory(unityProjectPath);
                // Content folder should be in the Assets folder so that Unity will import the files
                // inside it properly.
                System.IO.Directory.CreateDirectory(assetsPath);
                // The unity editor assumes the assets folder contains a 'temp' sub-directory.  If we delete
                // it then Unity will be in a bad state and may immediately close the editor when it starts.
                System.IO.Directory.CreateDirectory(tempPath);
                // The source's Assets becomes Assets/Content, not Assets itself, which leaves
                // Assets/Temp and Assets/ModestTree as plain folders.
                JunctionPoint.Create(System.IO.Path.Combine(sourcePath, "Assets"), contentOutPath, true);
                // Create a soft link to the content directory so that inspector reflect and internal heirarchy
                // can reference object scene data without needing to contain a local copy of the source.
                JunctionPoint.Create(System.IO.Path.Combine(sourcePath, "Packages"), packagesPath, true);
                JunctionPoint.Create(System.IO.Path.Combine(sourcePath, "ProjectSettings"), projSettingsPath, true);
            }

            // This sync runs after the link step, so the plugin folder under Assets is present on
            // every call.
            UpdateCoreProjectFiles(unityProjectPath, contentPath);
        }

        // Update the unity project in place
        // this is called before exporting for consistency, it should also be called whenever we want to rest the unity project and remove residual
        // artifacts
        public static void UpdateCoreProjectFiles(string unityProjectPath, string contentPath)
        {
            // Copies the UnityPlugin folder under contentPath into Assets/ModestTree of the
            // project.
            string internalOperatingFilesPath = System.IO.Path.Combine(contentPath, "UnityPlugin");
            string unityInternalOperatingFilesPath = System.IO.Path.Combine(unityProjectPath, "Assets", "ModestTree");

            PathUtil.SyncDirectoryContents(internalOperatingFilesPath, unityInternalOperatingFilesPath, true, true, true, true);
        }

        public static void DeleteProject(string unityProjectPath)
        {
            // Deletes recursively; the standard call throws if the folder does not exist.
            System.IO.Directory.Delete(unityProjectPath, true);
        }

        public static string[] GetUnityAssets(string unityProjectPath)
        {
            return System.IO.Directory.GetFiles(System.IO.Path.Combine(unityProjectPath, "Assets"), "*", SearchOption.AllDirectories);
        }

        public static string GetUnityAssetsPath(string unityProjectPath)
        {
            return System.IO.Path.Combine(unityProjectPath, "Assets");
        }

        public static string GetUnityPackagesPath(string unityProjectPath)
        {
            return System.IO.Path.Combine(unityProjectPath, "Packages");
        }

        public static string GetUnityProjectSettingsPath(string unityProjectPath)
        {
            return System.IO.Path.Combine(unityProjectPath, "ProjectSettings");
        }

        /// <summary>
        /// Sent once from each constructor; replies to later requests are matched to them only by
        /// order.
        /// </summary>
        public void Connect()
        {
            MessageQueue.Send("CONNECT");
        }

        public void Clear()
        {
            MessageQueue.Send("CLEAR");
        }

        /// <summary>
        /// The command and its path go out as two separate messages and no reply is read.
        /// </summary>
        public void Open(string path)
        {
            MessageQueue.Send("OPEN");
            MessageQueue.Send(path);
        }

        /// <summary>
        /// The reply is a count followed by that many path strings, so all of them must be read
        /// before any other request is sent. The input path is not sent.
        /// </summary>
        public string[] GetDependencies(string inputPath)
        {
            MessageQueue.Send("GET_DEPENDENCIES");
            int total = int.Parse(MessageQueue.Receive());
            var paths = new List<string>();
            for (int i = 0; i < total; i++)
            {
                paths.Add(MessageQueue.Receive());
            }
            return paths.ToArray();
        }

        public string[] GetAllTransforms()
        {
            return GetTransforms();
        }

        public string[] GetMeshTransforms()
        {
            return GetTransforms(true, false);
        }

        public string[] GetColliderTransforms()
        {
            return GetTransforms(false, true);
        }

        /// <summary>
        /// Both flags go as "True" or "False" text. With both false the editor is asked for every
        /// transform; the reply is a count followed by that many paths.
        /// </summary>
        string[] GetTransforms(bool onlyMeshRenderers = false, bool onlyColliders = false)
        {
            MessageQueue.Send("GET_TRANSFORMS");
            MessageQueue.Send(onlyMeshRenderers.ToString());
            MessageQueue.Send(onlyColliders.ToString());
            int total = int.Parse(MessageQueue.Receive());
            var paths = new List<string>();
            for (int i = 0; i < total; i++)
            {
                paths.Add(MessageQueue.Receive());
            }
            return paths.ToArray();
        }

        /// <summary>
        /// Reads an int32 count and rejects it if it is negative or the remaining bytes cannot hold
        /// that many elements of elementSize bytes. For example 100 vertices at 12 bytes need at
        /// least 1200 bytes left. The product is taken in long, so a huge count cannot overflow
        /// into a small value.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int elementSize)
        {
            int count = reader.ReadInt32();
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (count < 0 || (long)count * elementSize > remaining)
            {
                throw new InvalidDataException("Element count " + count + " does not fit the received data.");
            }
            return count;
        }

        /// <summary>
        /// Any existing file is removed and each transform is written on its own line.
        /// </summary>
        public async Task SaveTransformsToTextFile(string path, string[] transforms)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            using (var writer = File.CreateText(path))
            {
                foreach (var transform in transforms)
                {
                    await writer.WriteLineAsync(transform);
                }
            }
        }

        /// <summary>
        /// Three messages and no reply; the editor's next output belongs to the next request.
        /// </summary>
        public void MoveTransform(string oldPath, string newPath)
        {
            MessageQueue.Send("MOVE_TRANSFORM");
            MessageQueue.Send(oldPath);
            MessageQueue.Send(newPath);
        }

        /// <summary>
        /// Reads a count, then that many binary records, each starting with an int32 type tag that
        /// selects its field layout. Fields are read strictly in the order the editor writes them,
        /// so any change must be made on both sides. The path argument is not sent.
        /// </summary>
        public ModelInfoDatabase GetDisplayMeshReport(string path)
        {
            MessageQueue.Send("GET_MESH_REPORT");

            // format of what follows is:
            //   send how many
            //   for each, a byte array which will read with a binary reader
            //     at this point, it's up to the receiving application to know how big this individual entry should be and what format it's in.
            //      the format I've settled on is that the first uint (which will typically be 4 bytes now) is the record
            //      when read these types of arrays these sorts of structs should be laid out sequentially

            ModelInfoDatabase result = new ModelInfoDatabase();

            // The count arrives as a text message, while each record arrives as raw data.
            var total = int.Parse(MessageQueue.Receive());
            for (int i = 0; i < total; ++i)
            {
                var pathsArray = MessageQueue.ReceiveData();
                using (MemoryStream readStream = new MemoryStream(pathsArray))
                using (var reader = new BinaryReader(readStream))
                {
                    // The tag is read as a plain int32 and cast to the enum, so any value is
                    // accepted here.
                    ModelInfoTypes type = (ModelInfoTypes)reader.ReadInt32();

                    switch (type)
                    {
                        case ModelInfoTypes.Mesh:
                            ModelMeshInfo mesh = new ModelMeshInfo();
                            // BinaryReader strings carry a length prefix, so names may hold any
                            // characters.
                            mesh.Name = reader.ReadString();
                            mesh.Id = reader.ReadInt32();
                            mesh.NumVerticies = reader.ReadInt32();
                            mesh.NumFaces = reader.ReadInt32();

                            var matIdCount = reader.ReadInt32();
                            for (int idx = 0; idx < matIdCount; ++idx)
                                mesh.MaterialIds.Add(reader.ReadInt32());

                            result.Meshs.Add(mesh);
                            break;

                        case ModelInfoTypes.Material:
                            ModelMaterialInfo mat = new ModelMaterialInfo();
                            mat.Name = reader.ReadString();
                            mat.Id = reader.ReadInt32();
                            mat.ShaderType = reader.ReadString();

                            var textIdCount = reader.ReadInt32();
                            for (int idx = 0; idx < textIdCount; ++idx)
                                mat.TextureIds.Add(reader.ReadInt32());

                            result.Materials.Add(mat);
                            break;
                        case ModelInfoTypes.Texture:
                            ModelTextureInfo tex = new ModelTextureInfo();
                            tex.Name = reader.ReadString();
                            tex.Id = reader.ReadInt32();
                            tex.Width = reader.ReadSingle();
                            tex.Height = reader.ReadSingle();
                            result.Textures.Add(tex);
                            break;
                        case ModelInfoTypes.Animation:
                            ModelAnimationInfo anim = new ModelAnimationInfo();
                            anim.Name = reader.ReadString();
                            anim.Id = reader.ReadInt32();
                            anim.LengthInSeconds = reader.ReadSingle();
                            anim.NumKeyframes = reader.ReadInt32();
                            result.Animations.Add(anim);
                            break;
                        case ModelInfoTypes.Transform:
                            ModelTransformInfo transform = new ModelTransformInfo();
                            transform.Name = reader.ReadString();
                            transform.Id = reader.ReadInt32();
                            transform.ParentId = reader.ReadInt32();

                            var childIdCount = reader.ReadInt32();
                            for (int idx = 0; idx < childIdCount; ++idx)
                                transform.ChildIds.Add(reader.ReadInt32());

                            transform.MeshId = reader.ReadInt32();
                            transform.AnimationId = reader.ReadInt32();
                            transform.IsStatic = reader.ReadBoolean();

                            var componentCount = reader.ReadInt32();
                            for (int idx = 0; idx < componentCount; ++idx)
                            {
                                transform.ComponentTypes.Add(reader.ReadString());
                            }

                            result.Transforms.Add(transform);
                            break;
                        // Records with an unknown tag are skipped whole, since each record is its
                        // own buffer.
                        default: continue;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes one mesh blob: vertices, three UV sets, colors, normals, then the submeshes.
        /// Every count passes through ReadCount, so a short or corrupt blob fails with
        /// InvalidDataException rather than a huge allocation. This order must match SetDisplay and
        /// the editor side.
        /// </summary>
        public MtMesh GetMeshData(string path)
        {
            MessageQueue.Send("GET_NAMED_MESH");
            MessageQueue.Send(path);

            var item = MessageQueue.ReceiveData();
            using (MemoryStream readStream = new MemoryStream(item))
            using (var reader = new BinaryReader(readStream))
            {
                // The element sizes are the bytes per element: 12 for three floats, 8 for two, 16
                // for four color channels.
                int numVertices = ReadCount(reader, 12);
                var verts = new Vector3[numVertices];
                for (int j = 0; j < numVertices; j++)
                {
                    verts[j] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }

                int numUVs = ReadCount(reader, 8);
                var u0 = new Vector2[numUVs];
                for (int j = 0; j < numUVs; j++)
                {
                    u0[j] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }

                numUVs = ReadCount(reader, 8);
                var u1 = new Vector2[numUVs];
                for (int j = 0; j < numUVs; j++)
                {
                    u1[j] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }

                numUVs = ReadCount(reader, 8);
                var u2 = new Vector2[numUVs];
                for (int j = 0; j < numUVs; j++)
                {
                    u2[j] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }

                int numCols = ReadCount(reader, 16);
                var c = new Color[numCols];
                for (int j = 0; j < numCols; j++)
                {
                    c[j] = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }

                int numNorms = ReadCount(reader, 12);
                var n = new Vector3[numNorms];
                for (int j = 0; j < numNorms; j++)
                {
                    n[j] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }



                // The geometry is set before any submesh is added.
                MtMesh mesh = new MtMesh();
                mesh.SetGeometry(verts, n, u0, u1, u2, c);

                // Four bytes is the smallest a submesh can take, since it holds at least its own
                // triangle count.
                var numSubs = ReadCount(reader, 4);
                for (int j = 0; j < numSubs; j++)
                {
                    // Each submesh is an int32 index count followed by that many int32 vertex
                    // indices.
                    var numTris = ReadCount(reader, 4);
                    var tris = new int[numTris];
                    for (int k = 0; k < numTris; k++)
                    {
                        tris[k] = reader.ReadInt32();
                    }
                    mesh.AddSubmesh(tris);
                }
                return mesh;
            }
        }

        /// <summary>
        /// Sends the target path and two flags as text, then the whole mesh as one binary blob in
        /// the same layout GetMeshData reads. No reply is read.
        /// </summary>
        public void SetDisplay(string path, MtMesh mesh, bool setMesh, bool generateCollider)
        {
            MessageQueue.Send("SET_NAMED_MESH");
            MessageQueue.Send(path);

            MessageQueue.Send(setMesh.ToString());
            MessageQueue.Send(generateCollider.ToString());

            using (MemoryStream writeStream = new MemoryStream())
            using (var writer = new BinaryWriter(writeStream))
            {
                // Vertices have no null check, unlike the optional arrays that follow.
                writer.Write(mesh.Vertices.Length);
                foreach (var vert in mesh.Vertices)
                {
                    writer.Write(vert.x);
                    writer.Write(vert.y);
                    writer.Write(vert.z);
                }

                // A null array is written as count 0 with no elements, which the reader turns into
                // an empty array.
                int numUvs = mesh.Uvs0 == null ? 0 : mesh.Uvs0.Length;
                writer.Write(numUvs);
                for (int i = 0; i < numUvs; i++)
                {
                    writer.Write(mesh.Uvs0[i].x);
                    writer.Write(mesh.Uvs0[i].y);
                }
                numUvs = mesh.Uvs1 == null ? 0 : mesh.Uvs1.Length;
                writer.Write(numUvs);
                for (int i = 0; i < numUvs; i++)
                {
                    writer.Write(mesh.Uvs1[i].x);
                    writer.Write(mesh.Uvs1[i].y);
                }
                numUvs = mesh.Uvs2 == null ? 0 : mesh.Uvs2.Length;
                writer.Write(numUvs);
                for (int i = 0; i < numUvs; i++)
                {
                    writer.Write(mesh.Uvs2[i].x);
                    writer.Write(mesh.Uvs2[i].y);
                }

                int numCols = mesh.Colors == null ? 0 : mesh.Colors.Length;
                writer.Write(numCols);
                for (int i = 0; i < numCols; i++)
                {
                    writer.Write(mesh.Colors[i].r);
                    writer.Write(mesh.Colors[i].g);
                    writer.Write(mesh.Colors[i].b);
                    writer.Write(mesh.Colors[i].a);
                }

                int numNorms = mesh.Normals == null ? 0 : mesh.Normals.Length;
                writer.Write(numNorms);
                for (int i = 0; i < numNorms; i++)
                {
                    writer.Write(mesh.Normals[i].x);
                    writer.Write(mesh.Normals[i].y);
                    writer.Write(mesh.Normals[i].z);
                }


                // Each submesh is its index count followed by the indices themselves.
                writer.Write(mesh.Submeshes.Count);
                foreach (var sub in mesh.Submeshes)
                {
                    writer.Write(sub.Triangles.Length);

                    foreach (var tri in sub.Triangles)
                    {
                        writer.Write(tri);
                    }
                }

                MessageQueue.Send(writeStream.GetBuffer());
            }
        }

        /// <summary>
        /// Sends the platform as its enum name and reads two replies.
        /// </summary>
        public ExportResult Export(string assetbundleExportPath, PipelinePlatforms platform)
        {
            MessageQueue.Send("EXPORT");
            MessageQueue.Send(platform.ToString());
            // Object initializers run in the order written, so FullPath takes the first reply and
            // ExportName the second; swapping these lines swaps the values.
            return new ExportResult
            {
                FullPath = MessageQueue.Receive(),
                ExportName = MessageQueue.Receive()
            };
        }


        /// <summary>
        /// CLOSE_UNITY asks the editor to quit and leaves Dispose free to kill it. CLOSE_CONNECTION
        /// keeps the editor alive and stops Dispose from killing it.
        /// </summary>
        public void KillConnection(bool closeUnity = true)
        {
            if (closeUnity)
            {
                MessageQueue.Send("CLOSE_UNITY");
            }
            else
            {
                MessageQueue.Send("CLOSE_CONNECTION");
                _killUnity = false;
            }
            MessageQueue.Close(false);
        }

        /// <summary>
        /// Kills the recorded process only when there is one, it is still running and
        /// KillConnection(false) was not called. A reused editor has no process, so it is left
        /// alone.
        /// </summary>
        public void Dispose()
        {
            if (_process != null && !_process.HasExited && _killUnity)
            {
                _process.Kill();
            }
        }
    }
}
