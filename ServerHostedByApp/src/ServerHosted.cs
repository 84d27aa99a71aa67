/*
 * Hosts the SCM web services in-process with WCF. It reads the configured IP and four port
 * numbers, decides which transports (HTTP, HTTPS, net.tcp, net.tcp over SSL) to open, and opens
 * one ServiceHost per service. StartServer calls InitServerConfiguration first, which fills the
 * path fields and transport flags that GetServiceUriList, AddEndPoint and GetStartMessage then
 * read, so those three depend on it having run. The system host opens first and the database
 * version is checked before the other nine hosts open; any failure makes StartServer call
 * StopServer, which closes or aborts each host that exists. Encoders come from the Get*Encoding
 * helpers: gzip over binary for TCP, gzip over text for HTTP, or MTOM when compression is off.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels; 
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using COM.Dynamsoft.SCM.WebService; 
using System.Reflection;
using COM.Dynamsoft.SCM.Framework;
using  System.Threading ;

#endregion
namespace COM.Dynamsoft.SCM.ServerHostedByApp
{
    public class ServerHosted
    { 
        //// Start Server Port
        public bool m_bStartSecurePort = false;
        /// <summary>
        /// InitServerConfiguration sets each flag to true when its port is above zero, and never
        /// sets one to false. GetStartMessage, GetServiceUriList and AddEndPoint all read them.
        /// AddEndPoint can also clear the TCP SSL flag when no service certificate is found.
        /// </summary>
        public bool m_bStartUnSecurePort = false;
        public bool m_bStartNetTcpPort = false;
        public bool m_bStartNetTcpSSLPort = false;
        /// <summary>
        /// Counts the transports whose port is above zero. InitServerConfiguration resets it to
        /// zero before counting, so a repeated start counts afresh.
        /// </summary>
        private int m_StartPortCount = 0;

        /// <summary>
        /// Host part of every base and endpoint address. InitServerConfiguration replaces it with
        /// the configured IP and maps an empty value or "All IPs" to localhost.
        /// </summary>
        private string m_strServerIP = "localhost"; 
        /// <summary>
        /// Default port numbers. InitServerConfiguration overwrites all four with configured values
        /// before any address is built, so these defaults never reach a URI.
        /// </summary>
        private int m_iUnSecurityPort = 7771;
        private int m_iSSLPort = 7772;
        private string m_strUnSecurityPath = "";
        private string m_strSSLPath = "";

        private int m_iNetTcpPort = 7773;
        private int m_iNetTcpSSLPort = 7774;
        private string m_strNetTcpPath = "";
        private string m_strNetTcpSSLPath = "";

        private static string m_strBindingName = "BasicHttpBinding_SCM";
        private static string m_strBindingNameSSL = "BasicHttpBinding_SCM_SSL";
        private static string m_strTcpBindingName = "NetTcpBinding_SCM";
        private static string m_strTcpBindingNameSSL = "BasicHttpBinding_SCM_SSL";

        /// <summary>
        /// One host per service. StartServer fills them one at a time, starting with the system
        /// host, so after a failed start the later fields can still be null. StopServer and
        /// CloseServiceHost both skip null hosts.
        /// </summary>
        public ServiceHost objSystemServiceHost = null;
        public ServiceHost objProjectServiceHost = null;
        public ServiceHost objAuthorizationServiceHost = null;
        public ServiceHost objUserGroupServiceHost = null;
        public ServiceHost objSourceControlManageServiceHost = null;
        public ServiceHost objIssueTrackingManageServiceHost = null;
        public ServiceHost objIssueTrackingServiceHost = null;
        public ServiceHost objSourceControlServiceHost = null;
        public ServiceHost objReportServiceHost = null;
        public ServiceHost objFileTransferServiceHost = null;


        #region Constructors
        /// <summary>
        /// Does no setup. All configuration is loaded when StartServer runs.
        /// </summary>
        public ServerHosted()
        { 
        }

        #endregion
        #region Methods

        /// <summary>
        /// Start Server: Open ports to service.
        /// </summary>
        public bool StartServer(out string strErrorMessage)
        {
            // Stays false until every host has opened. The finally block reads it to decide
            // whether to tear down what was started.
            bool bRes = false;
            // Preset to the success text, which is logged at the end. Each catch block replaces it
            // with the exception message.
            strErrorMessage = "Start server successfully.";
            try
            {
                //// Initialize needed configuration.
                InitServerConfiguration();
                // A port of zero or below disables that transport, so with all four disabled there
                // is nothing to listen on. This return still passes through finally with bRes
                // false, so StopServer runs here as well.
                if (m_iUnSecurityPort <= 0 && m_iSSLPort <= 0 && m_iNetTcpPort <= 0 && m_iNetTcpSSLPort <= 0)
                {
                    strErrorMessage = "Failed to start server. Please select server ports.";
                    ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), strErrorMessage);
                    return false;
                }

                // GetStartMessage needs at least one transport flag to be set, and the port check
                // above ensures one is.
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), GetStartMessage());

                //// System Service is the mostly needed service, and other services need some data from the service to initialize. 
                //// Hence, open system service first and the check whether initialized.
                int iLoopCount = 2; 
                // iLoopCount starts at 2, so the database version is checked up to three times (at
                // 2, 1 and 0), with a 20-second wait after each of the first two failures. If the
                // version still fails on the third check, the code throws after about 40 seconds
                // of waiting.
                int iWaitSeconds = 20;
                string strDealName = "SystemService";
                // Only the system service is built as a SystemServiceHost; the other hosts are
                // plain ServiceHost objects. The base URI list holds only HTTP and HTTPS
                // addresses, and TCP endpoints get absolute addresses in AddEndPoint.
                objSystemServiceHost = new SystemServiceHost(typeof(SystemService), GetServiceUriList(strDealName + ".svc")); 
                //Open Service port.
                AddEndPoint(objSystemServiceHost, strDealName, true);
                objSystemServiceHost.Open();
                // The flag is read as soon as Open returns, so it must already be set by then. If
                // it is not, the exception goes to the general catch and then to StopServer in
                // finally.
                if (!GlobalController.bServerStartCompleted)
                {
                    throw new Exception("Failed to start server."); 
                }
                while (iLoopCount >= 0)
                {
                    //// Validate the version info in db and files. 
                    if (GlobalController.CheckDBVersion())
                    { 
                        break;
                    }
                    // Reached only after a failed check. When the count is zero, no retries
                    // remain.
                    if (iLoopCount <= 0)
                    {
                        throw new Exception("Failed to start server. Please check the database."); 
                    }
                    ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Server try to start " + iWaitSeconds + " seconds later.");
                    iLoopCount--;
                    //// Wait some time, try again. 
                    Thread.Sleep(1000 * iWaitSeconds); 
                }

                


                // The remaining hosts open only after the version check passes, each in the same
                // three steps: build with base URIs, add endpoints, then open. An exception from
                // any step skips the rest, leaving later fields null and earlier hosts open until
                // finally calls StopServer.
                strDealName = "ProjectService";
                objProjectServiceHost = new ServiceHost(typeof(ProjectService), GetServiceUriList(strDealName + ".svc")); 
                //Open Service port.
                AddEndPoint(objProjectServiceHost, strDealName, true);
                objProjectServiceHost.Open();
                strDealName = "AuthenticationService";
                objAuthorizationServiceHost = new ServiceHost(typeof(AuthenticationService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objAuthorizationServiceHost, strDealName, true);
                objAuthorizationServiceHost.Open(); 
                strDealName = "UserGroupService";
                objUserGroupServiceHost = new ServiceHost(typeof(UserGroupService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objUserGroupServiceHost, strDealName, true);
                objUserGroupServiceHost.Open();
                strDealName = "SourceControlManageService";
                objSourceControlManageServiceHost = new ServiceHost(typeof(SourceControlManageService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objSourceControlManageServiceHost, strDealName, true);
                objSourceControlManageServiceHost.Open();
                strDealName = "IssueTrackingManageService";
                objIssueTrackingManageServiceHost = new ServiceHost(typeof(IssueTrackingManageService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objIssueTrackingManageServiceHost, strDealName, true);
                objIssueTrackingManageServiceHost.Open();
                strDealName = "IssueTrackingService";
                objIssueTrackingServiceHost = new ServiceHost(typeof(IssueTrackingService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objIssueTrackingServiceHost, strDealName, true);
                objIssueTrackingServiceHost.Open();
                strDealName = "ReportService";
                objReportServiceHost = new ServiceHost(typeof(ReportService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objReportServiceHost, strDealName, true);
                objReportServiceHost.Open();
                strDealName = "SourceControlService";
                objSourceControlServiceHost = new ServiceHost(typeof(SourceControlService), GetServiceUriList(strDealName + ".svc"));
                //Open Service port.
                AddEndPoint(objSourceControlServiceHost, strDealName, true);
                objSourceControlServiceHost.Open();
                strDealName = "FileTransferService";
                // Passing false makes GetMessageEncodingBindingElement return MTOM for every
                // transport of this service, net.tcp included, in place of the gzip encoders.
                objFileTransferServiceHost = new ServiceHost(typeof(FileTransferService), GetServiceUriList(strDealName + ".svc"));
                //// Do NOT use compress on file transfer process.
                AddEndPoint(objFileTransferServiceHost, strDealName, false);
                objFileTransferServiceHost.Open(); 
                //Server Log:
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), strErrorMessage); 
                bRes = true;

                
               
            }
            catch (System.TimeoutException err)
            {
                // All three catch blocks log and keep the message. None of them rethrows, so the
                // caller sees only the false result and strErrorMessage.
                strErrorMessage = err.Message;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Error starting server: " + strErrorMessage);
            }
            catch (CommunicationException err)
            {
                strErrorMessage = err.Message;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Error starting server: " + strErrorMessage);
            }
            catch (Exception err)
            {
                strErrorMessage = err.Message;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Error starting server: " + strErrorMessage);
            }
            finally
            {
                // Undoes a partial start by closing or aborting whatever hosts were created.
                // StopServer's own message goes to a local variable, so the start error stays in
                // strErrorMessage.
                if (!bRes)
                {
                    string strErrMsg = "";
                    this.StopServer(out strErrMsg);  
                }
            }
            return bRes;

        }

        private string GetStartMessage()
        {
            string strRet = "Starting server at [";
            if (m_bStartUnSecurePort)
            {
                strRet += m_strUnSecurityPath + "]"; 
            }
            if (m_bStartSecurePort)
            {
                if (m_bStartUnSecurePort)
                {
                    strRet += " and [";  
                }
                strRet += m_strSSLPath + "]";
            } 
            if (m_bStartNetTcpPort)
            {
                if (m_bStartUnSecurePort || m_bStartSecurePort)
                {
                    strRet += " and [";  
                }
                strRet += m_strNetTcpPath + "]";
            }
            if (m_bStartNetTcpSSLPort)
            {
                if (m_bStartUnSecurePort || m_bStartSecurePort || m_bStartNetTcpPort)
                {
                    strRet += " and [";  
                }
                strRet += m_strNetTcpSSLPath + "]";
            }
            return strRet;
        }
        /// <summary>
        /// Init Server Configuration: Port and so on.
        /// </summary>
        private void InitServerConfiguration()
        { 
            // Compression is turned on globally every time the configuration is initialised,
            // before the stored settings are loaded.
            GlobalController.bUseCompression = true;
            GlobalController.LoadServerConfigure();
            // LoadServerConfigure must run before this read, since GetServerConfigure returns the
            // loaded settings.
            ServerConfigure objServer = GlobalController.GetServerConfigure();
            m_strServerIP = objServer.m_strServerIP;
            m_iUnSecurityPort = objServer.m_iHTTPPort;
            m_iSSLPort = objServer.m_iHTTPSSLPort;
            m_iNetTcpPort = objServer.m_iSocketPort;
            m_iNetTcpSSLPort = objServer.m_iSocketSSLPort;

            // Both an empty IP and "All IPs" become localhost, so every address built below has a
            // host part.
            if(m_strServerIP == "" || m_strServerIP == "All IPs")
            {
                m_strServerIP = "localhost";
            } 
            m_strUnSecurityPath = @"http://" + m_strServerIP + ":" + m_iUnSecurityPort + "/"; 
            m_strSSLPath = @"https://" + m_strServerIP + ":" + m_iSSLPort + "/"; 
            m_strNetTcpPath = @"net.tcp://" + m_strServerIP + ":" + m_iNetTcpPort + "/";
            m_strNetTcpSSLPath = @"net.tcp://" + m_strServerIP + ":" + m_iNetTcpSSLPort + "/";   
        
            m_StartPortCount = 0;
            if (m_iUnSecurityPort > 0)
            {
                m_bStartUnSecurePort = true;
                m_StartPortCount++;
            }
             
            if (m_iSSLPort > 0)
            {
                m_bStartSecurePort = true;  
                m_StartPortCount++;
            }
            if (m_iNetTcpPort > 0)
            {
                m_bStartNetTcpPort = true;  
                m_StartPortCount++;
            } 
            if (m_iNetTcpSSLPort > 0)
            {
                m_bStartNetTcpSSLPort = true;  
                m_StartPortCount++;
            } 
         
        }
        
        #region SSL Support

        /// <summary>
        /// Returns a certificate object made with the parameterless constructor, which holds no
        /// subject and no key.
        /// </summary>
        private X509Certificate2 GenerateCert()
        {
            X509Certificate2 cert = new X509Certificate2();  
            return cert;
        }
        #endregion
        /// <summary>
        /// Adds to one host an endpoint for each enabled transport. Every endpoint uses the
        /// contract named by putting "I" before the service name; for example, "ProjectService"
        /// gives COM.Dynamsoft.SCM.WebService.IProjectService. It must run before host.Open,
        /// because WCF does not accept new endpoints or credential changes on an opened host.
        /// </summary>
        private void AddEndPoint(ServiceHost host, string strServiceName, bool isCompression)
        {   
            string strContractName = "COM.Dynamsoft.SCM.WebService.I" + strServiceName;

            //// Get the certificate for endpoint identity 
            bool bHasServiceCertificate = false;
            // The certificate is searched for only when an SSL transport is enabled, matching by
            // subject name. With validOnly set to false, matches are returned without any check of
            // chain or expiry. The current user's personal store is searched first and the local
            // machine's second, and the first match becomes the host's service certificate.
            if (m_bStartSecurePort || m_bStartNetTcpSSLPort)
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser); 
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    X509Certificate2Collection sellected = store.Certificates.Find(X509FindType.FindBySubjectName, "www.scmserver.example", false);
                    if (sellected.Count > 0)
                    {
                        X509Certificate2 sslCert = sellected[0];
                        host.Credentials.ServiceCertificate.Certificate = sslCert;
                        bHasServiceCertificate = true;
                    }
                    else
                    { 
                        store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadOnly);
                        sellected = store.Certificates.Find(X509FindType.FindBySubjectName, "www.scmserver.example", false);
                        if (sellected.Count > 0)
                        {
                            X509Certificate2 sslCert = sellected[0];
                            host.Credentials.ServiceCertificate.Certificate = sslCert;
                            bHasServiceCertificate = true;
                        }
                    }
                }
                catch (Exception exp)
                {
                    // A store or lookup failure is only logged. bHasServiceCertificate stays false
                    // and endpoint setup continues.
                    ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), exp.Message);
                }
            } 

            // The flag is a field shared by all AddEndPoint calls, so once one host finds no
            // certificate, net.tcp SSL stays off for every host added after it. Only the TCP SSL
            // flag is cleared, and HTTPS endpoints are still added. The message is also logged
            // when no SSL transport was requested, because then no lookup ran.
            if (!bHasServiceCertificate)
            {
                m_bStartNetTcpSSLPort = false;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Cannot find CA. SSL for TCP will be invalid.");
            }
             
            //// Endpoint 
            ServiceMetadataBehavior smb = host.Description.Behaviors.Find<ServiceMetadataBehavior>();
            // Binding elements stack in the order they are added, encoder first and transport
            // last. 1024*1024*64 is 67,108,864 bytes, used for the buffer pool, the buffer and the
            // largest message. Buffered mode needs the buffer size and the maximum message size to
            // be equal, and they are.
            if (m_bStartUnSecurePort)
            {   
                CustomBinding bindingHTTP = new CustomBinding(); 
                MessageEncodingBindingElement messageElement = this.GetMessageEncodingBindingElement(false, isCompression);  
                bindingHTTP.Elements.Add(messageElement); 
                HttpTransportBindingElement httpElement = new HttpTransportBindingElement();
                httpElement.MaxBufferPoolSize = 1024 * 1024 * 64;
                httpElement.MaxBufferSize = 1024 * 1024 * 64;
                httpElement.MaxReceivedMessageSize = 1024 * 1024 * 64;
                httpElement.TransferMode = TransferMode.Buffered;
                bindingHTTP.Elements.Add(httpElement); 
                ServiceEndpoint epHTTP = host.AddServiceEndpoint(strContractName, new CustomBinding(bindingHTTP.Elements), "");
                epHTTP.Name = "BasicHttpBinding_I" + strServiceName; 
                // smb is the metadata behavior already on the host. HttpGetEnabled publishes WSDL
                // over HTTP, and the mex endpoint is added relative to the same http base address.
                smb.HttpGetEnabled = true;  
                host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexHttpBinding(), "mex"); 
            }

            // Same sizes as the HTTP binding. TransferMode is not set here, so the transport keeps
            // its default.
            if (m_bStartSecurePort)
            { 
                CustomBinding bindingSSL = new CustomBinding();
                MessageEncodingBindingElement messageElement = this.GetMessageEncodingBindingElement(false, isCompression); 
                bindingSSL.Elements.Add(messageElement); 
                // TLS is applied by the HTTPS transport itself: an HTTP transport takes no stream
                // security element. The order in which elements are added is the order of the
                // binding stack: encoder, then transport.
                HttpsTransportBindingElement httpsElement = new HttpsTransportBindingElement();
                httpsElement.MaxBufferPoolSize = 1024 * 1024 * 64;
                httpsElement.MaxBufferSize = 1024 * 1024 * 64;
                httpsElement.MaxReceivedMessageSize = 1024 * 1024 * 64; 
                bindingSSL.Elements.Add(httpsElement);
                // An empty address resolves against the https base address, so this endpoint and
                // the plain HTTP one share a path but use different schemes and ports.
                ServiceEndpoint epSSL = host.AddServiceEndpoint(strContractName, bindingSSL, "");
                epSSL.Name = "BasicHttpBindingSSL_I" + strServiceName;
                smb.HttpsGetEnabled = true; 
            }
            if (m_bStartNetTcpPort)
            {
                // Nettcp No SSL
                CustomBinding bindingTcp = new CustomBinding(); 
                MessageEncodingBindingElement messageElement = this.GetMessageEncodingBindingElement(true, isCompression); 
                bindingTcp.Elements.Add(messageElement); 
                TcpTransportBindingElement tcpElement = new TcpTransportBindingElement();
                tcpElement.MaxBufferPoolSize = 1024 * 1024 * 64;
                tcpElement.MaxBufferSize = 1024 * 1024 * 64;
                tcpElement.MaxReceivedMessageSize = 1024 * 1024 * 64;
                tcpElement.TransferMode = TransferMode.Buffered;
                bindingTcp.Elements.Add(tcpElement);
                ServiceEndpoint epTCP = host.AddServiceEndpoint(strContractName, bindingTcp, m_strNetTcpPath + strServiceName + ".svc");
                epTCP.Name = "NetTcpBinding_I" + strServiceName;
            }
            if (m_bStartNetTcpSSLPort)
            {
                // Nettcp With SSL
                if (bHasServiceCertificate)
                {
                    // The stack is encoder, then SSL stream security, then TCP transport. The SSL
                    // element uses the service certificate placed on host.Credentials above, which
                    // is why this block is skipped when no certificate was found.
                    CustomBinding bindingTcpSSL = new CustomBinding();
                    MessageEncodingBindingElement messageElement = this.GetMessageEncodingBindingElement(true, isCompression);
                    bindingTcpSSL.Elements.Add(messageElement);
                    SslStreamSecurityBindingElement sslElement = new SslStreamSecurityBindingElement();
                    bindingTcpSSL.Elements.Add(sslElement);
                    TcpTransportBindingElement tcpElement = new TcpTransportBindingElement();
                    tcpElement.MaxBufferPoolSize = 1024 * 1024 * 64;
                    tcpElement.MaxBufferSize = 1024 * 1024 * 64;
                    tcpElement.MaxReceivedMessageSize = 1024 * 1024 * 64;
                    tcpElement.TransferMode = TransferMode.Buffered;
                    bindingTcpSSL.Elements.Add(tcpElement);
                    ServiceEndpoint epTCPSSL = host.AddServiceEndpoint(strContractName, bindingTcpSSL, m_strNetTcpSSLPath + strServiceName + ".svc");
                    // Client certificates, when a client presents one, are validated by chain
                    // trust. This setting lives on the host's credentials, so it covers every
                    // endpoint of this host.
                    host.Credentials.ClientCertificate.Authentication.CertificateValidationMode =
                                               System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust;
                    epTCPSSL.Name = "NetTcpBindingSSL_I" + strServiceName; 
                }
            }  
        }

        private Uri[] GetServiceUriList(string strServiceName)
        { 
            Uri urlBase = null;
            List<Uri> lstURL = new List<Uri>(); 
            if (m_bStartUnSecurePort)
            {
                urlBase = new Uri(m_strUnSecurityPath + strServiceName);
                lstURL.Add(urlBase);  
            } 
            if (m_bStartSecurePort)
            {
                urlBase = new Uri(m_strSSLPath + strServiceName);
                lstURL.Add(urlBase); 
            } 

            return lstURL.ToArray(); 
        }

        #region * Methods Stop Start

        /// <summary>
        /// Can run after a partial start because every host field is null-checked before use. It is
        /// called both directly and from StartServer's finally block.
        /// </summary>
        public bool StopServer(out string strErrorMessage)
        {
            bool bRes = false;
            strErrorMessage = "Stop server successfully.";
            
            try
            {
                if (objSystemServiceHost != null)
                {
                    // An opened system host is closed normally. In any other state it is aborted,
                    // and only on that path are the email service and temporary directory
                    // controller stopped, inside their own try so a failure there is logged and
                    // the other hosts still get closed.
                    if (objSystemServiceHost.State == CommunicationState.Opened)
                    {
                        CloseServiceHost(objSystemServiceHost);
                    }
                    else
                    {
                        objSystemServiceHost.Abort();

                        ////
                        //// Stop the servier email service
                        ////
                        try
                        {
                            GlobalController.StopEmailService();
                            GlobalController.StopTemporaryDirController();
                        }
                        catch (Exception exp)
                        {
                            ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), exp.Message);
                        }
                        
                    }
                    // Cleared so that a later StopServer call skips this host.
                    objSystemServiceHost = null;
                } 

                // Closed in the same order StartServer opened them. CloseServiceHost handles the
                // null ones from an interrupted start.
                CloseServiceHost(objProjectServiceHost);
                CloseServiceHost(objAuthorizationServiceHost);
                CloseServiceHost(objUserGroupServiceHost);
                CloseServiceHost(objSourceControlManageServiceHost);
                CloseServiceHost(objIssueTrackingManageServiceHost);
                CloseServiceHost(objIssueTrackingServiceHost);
                CloseServiceHost(objReportServiceHost);
                CloseServiceHost(objSourceControlServiceHost);
                CloseServiceHost(objFileTransferServiceHost);
                 
                //Server Log:
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), strErrorMessage); 
                // Set even when some hosts were aborted instead of closed, because
                // CloseServiceHost handles close errors itself.
                bRes = true;
            }
            catch (System.TimeoutException err)
            {
                strErrorMessage = err.Message;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Error stopping server: " + strErrorMessage);
            }
            catch (CommunicationException err)
            {
                strErrorMessage = err.Message;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Error stopping server: " + strErrorMessage);
            }
            catch (Exception err)
            {
                strErrorMessage = err.Message;
                ServerLogHelper.WriteNormalLog(System.Reflection.MethodBase.GetCurrentMethod(), "Error stopping server: " + strErrorMessage);
            }
            return bRes; 
        }

        //// Close with safty
        public void CloseServiceHost(ServiceHost objServiceHost)
        {
            // An opened host gets a graceful Close. A host in any other state, such as created or
            // faulted, gets Abort, which ends it at once without waiting.
            if (objServiceHost != null)
            {
                if (objServiceHost.State == CommunicationState.Opened)
                {
                    try
                    {
                        objServiceHost.Close();
                    }
                    catch (Exception)
                    {
                        //// A host that fails to close is aborted, so the other hosts still stop.
                        objServiceHost.Abort();
                    }
                }
                else
                {
                    objServiceHost.Abort();
                }
                objServiceHost = null;
            }
        }
        /// <summary>
        /// Chooses the message encoder. With compression on, it returns gzip over binary for
        /// net.tcp and gzip over text for HTTP. With compression off, it returns MTOM for every
        /// transport.
        /// </summary>
        public MessageEncodingBindingElement GetMessageEncodingBindingElement(bool isNetTcp, bool isCompression)
        {
            if (isCompression)
            {
                GZipMessageEncodingBindingElement gzBind;
                if (isNetTcp)
                {
                    gzBind = this.GetGZipBinaryEncoding();
                }
                else
                {
                    gzBind = this.GetGZipTextEncoding();
                }
                return gzBind; 
            }
            else
            {
                return this.GetMtomEncoding();
            }
        }

        /// <summary>
        /// Binary encoder with the quotas shared by every helper here: arrays and bytes per read up
        /// to 64 MB, name table up to 1,048,576 characters, and string content up to 284288
        /// characters. The result is wrapped in GZipMessageEncodingBindingElement.
        /// </summary>
        public GZipMessageEncodingBindingElement GetGZipBinaryEncoding()
        {
            BinaryMessageEncodingBindingElement binaryEncoding = new BinaryMessageEncodingBindingElement();
            binaryEncoding.ReaderQuotas.MaxArrayLength = 1024 * 1024 * 64;
            binaryEncoding.ReaderQuotas.MaxBytesPerRead = 1024 * 1024 * 64;
            binaryEncoding.ReaderQuotas.MaxNameTableCharCount = 1024 * 1024;
            binaryEncoding.ReaderQuotas.MaxStringContentLength = 284288;
            return new GZipMessageEncodingBindingElement(binaryEncoding);
        }

        /// <summary>
        /// Caches up to 128 readers and 128 writers. The reader quotas match the binary helper, and
        /// the encoder is then wrapped for gzip like the binary one.
        /// </summary>
        public GZipMessageEncodingBindingElement GetGZipTextEncoding()
        {
            TextMessageEncodingBindingElement textEncoding = new TextMessageEncodingBindingElement();
            textEncoding.MaxReadPoolSize = 128;
            textEncoding.MaxWritePoolSize = 128;
            textEncoding.ReaderQuotas.MaxArrayLength = 1024 * 1024 * 64;
            textEncoding.ReaderQuotas.MaxBytesPerRead = 1024 * 1024 * 64;
            textEncoding.ReaderQuotas.MaxNameTableCharCount = 1024 * 1024;
            textEncoding.ReaderQuotas.MaxStringContentLength = 284288;
             
            return new GZipMessageEncodingBindingElement(textEncoding);
        }

        /// <summary>
        /// MTOM sends large binary content as MIME parts instead of base64 text inside the XML. The
        /// pools hold 256 readers and writers, and the buffer limit matches the transports' 64 MB.
        /// </summary>
        public MtomMessageEncodingBindingElement GetMtomEncoding()
        {
            MtomMessageEncodingBindingElement mtomEncoding = new MtomMessageEncodingBindingElement(); 
            mtomEncoding.MaxReadPoolSize = 256;
            mtomEncoding.MaxWritePoolSize = 256;
            mtomEncoding.MaxBufferSize = 1024 * 1024 * 64;
            mtomEncoding.ReaderQuotas.MaxArrayLength = 1024 * 1024 * 64;
            mtomEncoding.ReaderQuotas.MaxBytesPerRead = 1024 * 1024 * 64;
            mtomEncoding.ReaderQuotas.MaxNameTableCharCount = 1024 * 1024;
            mtomEncoding.ReaderQuotas.MaxStringContentLength = 284288;
            return mtomEncoding;
        }

        /// <summary>
        /// Plain binary encoder without gzip, with the same reader quotas as GetGZipBinaryEncoding.
        /// </summary>
        public BinaryMessageEncodingBindingElement GetBinaryEncoding()
        {
            BinaryMessageEncodingBindingElement binaryEncoding = new BinaryMessageEncodingBindingElement(); 
            binaryEncoding.ReaderQuotas.MaxArrayLength = 1024 * 1024 * 64;
            binaryEncoding.ReaderQuotas.MaxBytesPerRead = 1024 * 1024 * 64;
            binaryEncoding.ReaderQuotas.MaxNameTableCharCount = 1024 * 1024;
            binaryEncoding.ReaderQuotas.MaxStringContentLength = 284288;
            return binaryEncoding;
        }
         
         
        #endregion 

        #endregion
    }
}
