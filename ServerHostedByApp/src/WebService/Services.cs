/*
 * Declares one shared operation, ten service contracts that inherit it, and ten service classes
 * that implement those contracts by inheriting BaseService. So each service answers only
 * GetServerVersion, returning the assembly version from GlobalController. A client built on
 * IBaseService can call any of them, as the server tests do.
 */
using System;
using System.ServiceModel;
using COM.Dynamsoft.SCM.Framework;

namespace COM.Dynamsoft.SCM.WebService
{
    //// The operation every service's contract shares: WCF opens no host whose contract has none.
    [ServiceContract]
    public interface IBaseService
    {
        /// <summary>
        /// Because the operation is declared here, every derived contract keeps IBaseService as the
        /// contract name in its SOAP action. No Namespace is set, so the default namespace applies.
        /// The hand-built MTOM request in the tests relies on both.
        /// </summary>
        [OperationContract]
        string GetServerVersion();
    }

    [ServiceContract] public interface ISystemService : IBaseService { }
    [ServiceContract] public interface IProjectService : IBaseService { }
    [ServiceContract] public interface IAuthenticationService : IBaseService { }
    [ServiceContract] public interface IUserGroupService : IBaseService { }
    [ServiceContract] public interface ISourceControlManageService : IBaseService { }
    [ServiceContract] public interface IIssueTrackingManageService : IBaseService { }
    [ServiceContract] public interface IIssueTrackingService : IBaseService { }
    [ServiceContract] public interface IReportService : IBaseService { }
    [ServiceContract] public interface ISourceControlService : IBaseService { }
    [ServiceContract] public interface IFileTransferService : IBaseService { }

    /// <summary>
    /// Abstract, so it is never instantiated itself; each concrete service below gets
    /// GetServerVersion from it.
    /// </summary>
    public abstract class BaseService : IBaseService
    {
        /// <summary>
        /// The version of the program's files, the one the database's version is checked against.
        /// </summary>
        public string GetServerVersion()
        {
            return GlobalController.GetFilesVersion();
        }
    }

    /// <summary>
    /// Each class adds only its own contract interface, so the services differ in nothing but the
    /// contract they expose.
    /// </summary>
    public class SystemService : BaseService, ISystemService { }
    public class ProjectService : BaseService, IProjectService { }
    public class AuthenticationService : BaseService, IAuthenticationService { }
    public class UserGroupService : BaseService, IUserGroupService { }
    public class SourceControlManageService : BaseService, ISourceControlManageService { }
    public class IssueTrackingManageService : BaseService, IIssueTrackingManageService { }
    public class IssueTrackingService : BaseService, IIssueTrackingService { }
    public class ReportService : BaseService, IReportService { }
    public class SourceControlService : BaseService, ISourceControlService { }
    public class FileTransferService : BaseService, IFileTransferService { }
}
