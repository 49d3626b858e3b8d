/*
 * Declares the JSON web service contract for temporary accounts, notification mail, upload
 * preparation, email checks and problem reports. Every operation is a POST with a wrapped request,
 * so the client sends one JSON object whose member names match the parameter names and receives a
 * JSON response. SATBasic implements it by forwarding to EFTAdhoc.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Security.Permissions;
using CaldaVel.EFTAdhoc;

/// <summary>
/// Name and Namespace set the contract identity exposed to clients, independent of the interface
/// name.
/// </summary>
[ServiceContract(Name = "SATBasic", Namespace = "JsonSATBasic")]
public interface ISATBasic
{
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest,ResponseFormat=WebMessageFormat.Json)]
    [OperationContract]
    bool ReportProblem(string data);

    [WebInvoke(Method="POST",BodyStyle=WebMessageBodyStyle.WrappedRequest,ResponseFormat=WebMessageFormat.Json)]
    [OperationContract]
    string GenerateUsername();

    /// <summary>
    /// Only this operation demands an authenticated caller; the implementing method repeats the
    /// same demand.
    /// </summary>
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    [OperationContract]
    [PrincipalPermission(SecurityAction.Demand, Authenticated = true)]
    string GeneratePassword(string username);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    bool CreateAccount(string TemporaryUserName, string TemporaryPassword);

    /// <summary>
    /// arTemporaryUploadedFiles carries the uploaded file entries as one pipe-separated string,
    /// which the implementation splits into a list.
    /// </summary>
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    [OperationContract]
    bool FinishAccount(string TemporaryUserName, string TemporaryPassword, string FullName, string Description, string Phone, string Fax, string Email, string Custom1, string Custom2, string Custom3, string Comments, bool AllowUploads, string From, string To, string Cc, string Bcc, string Subject, string Body,string arTemporaryUploadedFiles);

    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    [OperationContract]
    bool SendEmailNotifications(string TemporaryUserName, string TemporaryPassword, string To, string From, string Cc, string Bcc, string Subject, string Body, bool AllowUploads, bool SendMeCopy, string arTemporaryUploadedFiles);

    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    [OperationContract]
    bool PrepareAccountforTempUpload(string TemporaryUserName);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    bool isValidEmailDomain(string email);

    [OperationContract]
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    bool isValidEmailAddress(string email);

    /// <summary>
    /// Returns three strings: the id echoed back, the address and the friendly name.
    /// </summary>
    [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
    [OperationContract]
    String[] GetDisplayEmail(string id,string email);
    

}
