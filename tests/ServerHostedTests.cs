/*
 * Drives a real ServerHosted on port 7771. Each test starts the server, or fails to, and checks
 * the returned message, the log file, the event log, the temporary folder, and whether the port is
 * free again afterwards. xUnit builds a new instance per test, so the settings file is read before
 * each test and Dispose writes it back, undoing any edit a test makes. The database version that
 * one test changes is restored in a finally block. The encoder test never starts the server, and
 * the last two tests run the built executable through Mono's service and installer tools.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using COM.Dynamsoft.SCM.Framework;
using COM.Dynamsoft.SCM.ServerHostedByApp;
using COM.Dynamsoft.SCM.WebService;
using Npgsql;
using Xunit;

// The server's tests run one at a time: they share port 7771, the settings file and the database.
public class ServerHostedTests : IDisposable
{
    private const string m_strBaseUrl = "http://localhost:7771/";
    private static readonly string m_strBaseDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string m_strConfigurePath = Path.Combine(m_strBaseDir, "ServerConfigure.xml");
    /// <summary>
    /// An instance field, read when xUnit constructs the class for a test, so Dispose restores the
    /// text as it was before that test.
    /// </summary>
    private readonly string m_strShippedConfigure = File.ReadAllText(m_strConfigurePath);

    public void Dispose()
    {
        File.WriteAllText(m_strConfigurePath, m_strShippedConfigure);
    }

    private static bool IsPortFree()
    {
        // Binding port 7771 on every interface throws SocketException while anything still listens
        // there.
        TcpListener objListener = new TcpListener(IPAddress.Any, 7771);
        try
        {
            objListener.Start();
            objListener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static void SetDBVersion(string strVersion)
    {
        using (NpgsqlConnection objConnection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["SCM"].ConnectionString))
        using (NpgsqlCommand objCommand = new NpgsqlCommand("UPDATE server_version SET version = @version", objConnection))
        {
            objConnection.Open();
            objCommand.Parameters.AddWithValue("version", strVersion);
            // There is no WHERE clause, so every row of server_version gets the new version.
            objCommand.ExecuteNonQuery();
        }
    }

    //// FileTransferService by a hand-built MTOM POST: Mono's own MTOM client would end the server.
    private static string PostMtom(string strService)
    {
        string strEnvelope = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\"><s:Header>"
            + "<a:Action s:mustUnderstand=\"1\">http://tempuri.org/IBaseService/GetServerVersion</a:Action><a:To s:mustUnderstand=\"1\">" + m_strBaseUrl + strService + "</a:To>"
            + "</s:Header><s:Body><GetServerVersion xmlns=\"http://tempuri.org/\"/></s:Body></s:Envelope>";
        // A single MIME part whose Content-ID matches the start parameter of the Content-Type
        // header below; it is closed by the boundary followed by two dashes.
        string strBody = "--part\r\nContent-ID: <root>\r\nContent-Transfer-Encoding: 8bit\r\nContent-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"\r\n\r\n"
            + strEnvelope + "\r\n--part--\r\n";
        using (WebClient objClient = new WebClient())
        {
            objClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; type=\"application/xop+xml\"; start=\"<root>\"; boundary=\"part\"; start-info=\"application/soap+xml\"";
            return objClient.UploadString(m_strBaseUrl + strService, strBody);
        }
    }

    [Fact]
    public void StartsServesEveryServiceAndStops()
    {
        ServerHosted objServer = new ServerHosted();
        string strMessage;
        Assert.True(objServer.StartServer(out strMessage), strMessage);
        Assert.Equal("Start server successfully.", strMessage);
        try
        {
            // GZip over the inner encoding chosen for false, which the encoding test shows writes
            // a text envelope.
            CustomBinding objBinding = new CustomBinding(objServer.GetMessageEncodingBindingElement(false, true), new HttpTransportBindingElement());
            foreach (string strService in new[] { "SystemService", "ProjectService", "AuthenticationService", "UserGroupService", "SourceControlManageService",
                "IssueTrackingManageService", "IssueTrackingService", "ReportService", "SourceControlService" })
            {
                // IBaseService works for every address because each contract inherits the same
                // operation and action.
                ChannelFactory<IBaseService> objFactory = new ChannelFactory<IBaseService>(objBinding, new EndpointAddress(m_strBaseUrl + strService + ".svc"));
                Assert.Equal(GlobalController.GetFilesVersion(), objFactory.CreateChannel().GetServerVersion());
                objFactory.Close();
            }
            // The raw response is searched for the result element instead of being parsed.
            Assert.Contains(">" + GlobalController.GetFilesVersion() + "</GetServerVersionResult>", PostMtom("FileTransferService.svc"));
        }
        finally
        {
            // Stopping in the finally block frees the port even when an assertion fails, so later
            // tests can bind it.
            Assert.True(objServer.StopServer(out strMessage), strMessage);
        }
        Assert.Equal("Stop server successfully.", strMessage);
        Assert.True(IsPortFree());
        // The log format is Type.Method: message, so the start message must be logged from a
        // method named StartServer.
        Assert.Contains("StartServer: Start server successfully.", File.ReadAllText(Path.Combine(m_strBaseDir, "ServerLog.txt")));
    }

    [Fact]
    public void RefusesAStartWithNoPorts()
    {
        // Every element holding 7771 becomes 0; Dispose restores the shipped file afterwards.
        File.WriteAllText(m_strConfigurePath, m_strShippedConfigure.Replace(">7771<", ">0<"));
        string strMessage;
        Assert.False(new ServerHosted().StartServer(out strMessage));
        Assert.Equal("Failed to start server. Please select server ports.", strMessage);
    }

    [Fact]
    public void RefusesADatabaseOfAnotherVersionAfterThreeChecks()
    {
        SetDBVersion("0.0.0.0");
        try
        {
            Stopwatch objWatch = Stopwatch.StartNew();
            string strMessage;
            Assert.False(new ServerHosted().StartServer(out strMessage));
            Assert.Equal("Failed to start server. Please check the database.", strMessage);
            // The test requires the refusal to take 40 to 60 seconds, the span its three checks
            // are expected to cover.
            Assert.InRange(objWatch.Elapsed.TotalSeconds, 40, 60);
        }
        finally
        {
            // Restored so later tests start against a matching database.
            SetDBVersion(GlobalController.GetFilesVersion());
        }
        Assert.True(IsPortFree());
    }

    [Fact]
    public void AbortsAndStopsTheWorkersWhenTheSystemHostCannotOpen()
    {
        TcpListener objListener = new TcpListener(IPAddress.Any, 7771);
        // Holding the port keeps a host from opening. The system host's workers start in
        // OnOpening, before that failure, so the assertion below checks that the failed start
        // removes the folder again.
        objListener.Start();
        try
        {
            string strMessage;
            Assert.False(new ServerHosted().StartServer(out strMessage));
            Assert.False(Directory.Exists(GlobalController.strTemporaryDir));
        }
        finally
        {
            objListener.Stop();
        }
    }

    [Fact]
    public void GZipEncodingsCompressOnTheWireAndReadBack()
    {
        ServerHosted objServer = new ServerHosted();
        Assert.IsType<MtomMessageEncodingBindingElement>(objServer.GetMessageEncodingBindingElement(true, false));
        Assert.IsType<MtomMessageEncodingBindingElement>(objServer.GetMessageEncodingBindingElement(false, false));
        foreach (bool bNetTcp in new[] { true, false })
        {
            // Without compression both choices give MTOM. With compression, bNetTcp picks the
            // inner encoding, which the Contains check below tells apart.
            MessageEncoder objEncoder = objServer.GetMessageEncodingBindingElement(bNetTcp, true).CreateMessageEncoderFactory().Encoder;
            string strBody = new string('x', 4000);
            BufferManager objBuffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            // Offset 16 leaves room before the payload; the returned segment must start at that
            // offset.
            ArraySegment<byte> objWire = objEncoder.WriteMessage(Message.CreateMessage(objEncoder.MessageVersion, "urn:test", strBody), int.MaxValue, objBuffers, 16);
            // Enumerating the segment starts at its Offset, so these are the first two payload
            // bytes, gzip's magic number.
            Assert.Equal(new byte[] { 0x1F, 0x8B }, objWire.Take(2).ToArray());
            // 4000 repeated characters must compress to far fewer bytes.
            Assert.True(objWire.Count < 1000);
            MemoryStream objPlain = new MemoryStream();
            new GZipStream(new MemoryStream(objWire.Array, objWire.Offset, objWire.Count), CompressionMode.Decompress).CopyTo(objPlain);
            // The inflated bytes hold a text envelope only for the non-TCP encoding; the TCP one
            // is not text XML.
            Assert.Equal(!bNetTcp, Encoding.UTF8.GetString(objPlain.ToArray()).Contains("<s:Envelope"));
            // This read also returns the wire buffer to objBuffers.
            Assert.Equal(strBody, objEncoder.ReadMessage(objWire, objBuffers, objEncoder.ContentType).GetBody<string>());

            MemoryStream objStream = new MemoryStream();
            objEncoder.WriteMessage(Message.CreateMessage(objEncoder.MessageVersion, "urn:test", strBody), objStream);
            objStream.Position = 0;
            // A round trip through the stream overloads, with a 64-byte limit on headers.
            Assert.Equal(strBody, objEncoder.ReadMessage(objStream, 64, objEncoder.ContentType).GetBody<string>());
        }
    }

    [Fact]
    public void RunsAsAServiceUnderMonoServiceAndStopsOnSigterm()
    {
        string strLock = Path.Combine(Path.GetTempPath(), "scm-test-service.lock");
        string strEventLog = Path.Combine(Path.GetTempPath(), "scm-test-eventlog");
        File.Delete(strLock);
        // -l names the lock file that receives the service's process id. The test waits for the
        // launcher to exit and then polls, so the service must keep running in the background.
        ProcessStartInfo objStart = new ProcessStartInfo("mono-service", "-l:" + strLock + " ServerHostedByApp.exe") { WorkingDirectory = m_strBaseDir, UseShellExecute = false };
        // Points the event log at a local directory, so the start and stop messages land in files
        // that the test reads at the end.
        objStart.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + strEventLog;
        Process.Start(objStart).WaitForExit();
        string strWsdl = null;
        try
        {
            // Polls once a second for up to 60 seconds, ignoring WebException while the host is
            // not yet listening.
            for (int i = 0; i < 60 && strWsdl == null; i++)
            {
                Thread.Sleep(1000);
                try
                {
                    strWsdl = new WebClient().DownloadString(m_strBaseUrl + "ProjectService.svc?wsdl");
                }
                catch (WebException)
                {
                }
            }
        }
        finally
        {
            // kill with no signal option sends SIGTERM to the process id read from the lock file.
            // It runs in finally, so the service is stopped even when polling fails.
            Process.Start("kill", File.ReadAllText(strLock).Trim()).WaitForExit();
        }
        Assert.Contains("IProjectService", strWsdl);
        // Gives the service up to 30 seconds after SIGTERM to close its listeners.
        for (int i = 0; i < 30 && !IsPortFree(); i++)
        {
            Thread.Sleep(1000);
        }
        Assert.True(IsPortFree());
        string strEvents = string.Join("", Directory.GetFiles(strEventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        Assert.Contains("Start server successfully.", strEvents);
        Assert.Contains("Stop server successfully.", strEvents);
    }

    [Fact]
    public void InstallUtilRunsTheServiceInstaller()
    {
        ProcessStartInfo objStart = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe ServerHostedByApp.exe") { WorkingDirectory = m_strBaseDir, UseShellExecute = false, RedirectStandardOutput = true };
        Process objProcess = Process.Start(objStart);
        string strOutput = objProcess.StandardOutput.ReadToEnd();
        objProcess.WaitForExit();
        Assert.Equal(0, objProcess.ExitCode);
        // Exit code 0 means installutil finished without error, and the installer must have
        // printed OnAfterInstall.
        Assert.Contains("OnAfterInstall", strOutput);
    }
}
