/*
 * Implements ISATBasic by delegating each operation to the static EFTAdhoc class. Most methods
 * return the EFTAdhoc result directly, while CreateAccount, SendEmailNotifications and
 * PrepareAccountforTempUpload return true once the call completes, so a failure there surfaces
 * only as an exception. FinishAccount and SendEmailNotifications first turn a pipe-separated
 * string into a list of EFTFileInfo, and FinishAccount also reads the caller's remote address for
 * the transaction log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using CaldaVel.EFTAdhoc.Services;

public class SATBasic : ISATBasic
{
    
    public bool ReportProblem(string data) {
        return EFTAdhoc.ReportProblem(data);
    }

    public string GenerateUsername()
    {
        return EFTAdhoc.GenerateTemporaryAccount();
    }

    [PrincipalPermission(SecurityAction.Demand, Authenticated = true)]
    public String GeneratePassword(String username)
    {
        return EFTAdhoc.GeneratePassword(username);
    }
    public bool CreateAccount(string TemporaryUserName, string TemporaryPassword)
    {
        EFTAdhoc.createTemporaryUser(TemporaryUserName, TemporaryPassword);
        return true;
    }
    public bool FinishAccount(string TemporaryUserName, string TemporaryPassword, string FullName, string Description, string Phone, string Fax, string Email, string Custom1, string Custom2, string Custom3, string Comments, bool AllowUploads, string From, string To, string Cc, string Bcc, string Subject, string Body, string arTemporaryUploadedFiles)
    {
        List<EFTFileInfo> TemporaryUploadedFiles = new List<EFTFileInfo>();
        // A null string throws here; a single entry has no pipe and goes to the else branch. Empty
        // segments are skipped, so "a|b|" splits into "a", "b", "" and gives two items.
        if (arTemporaryUploadedFiles.Contains('|'))
        {
            foreach (string s in arTemporaryUploadedFiles.Split('|'))
            {
                if (string.IsNullOrEmpty(s))
                    continue;
                TemporaryUploadedFiles.Add(new EFTFileInfo(s));
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(arTemporaryUploadedFiles))
                TemporaryUploadedFiles.Add(new EFTFileInfo(arTemporaryUploadedFiles));
        }
        OperationContext context = OperationContext.Current;
        MessageProperties prop = context.IncomingMessageProperties;
        // Remote endpoint of the incoming request; its Address is passed to
        // logTransactionToDatabase as the client address.
        RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
        // User details are finalized before the transaction is logged, and the method returns the
        // logging result.
        EFTAdhoc.finalizeTemporaryUserInformation(TemporaryUserName, FullName, Description, Phone, Fax, Email, Custom1, Custom2, Custom3, Comments, AllowUploads);
        return EFTAdhoc.logTransactionToDatabase(endpoint.Address, TemporaryUserName, TemporaryPassword, EFTAdhoc.GetExpirationDays(), From, To, Cc, Bcc, Subject, Body, TemporaryUploadedFiles);
    }
    public bool SendEmailNotifications(string TemporaryUserName, string TemporaryPassword, string To, string From, string Cc, string Bcc, string Subject, string Body, bool AllowUploads, bool SendMeCopy, string arTemporaryUploadedFiles)
    {
        List<EFTFileInfo> TemporaryUploadedFiles = new List<EFTFileInfo>();
        // Unlike FinishAccount, empty segments are kept here, so "a|b|" yields three entries, the
        // last built from an empty string.
        if (arTemporaryUploadedFiles.Contains('|'))
        {
            foreach (string s in arTemporaryUploadedFiles.Split('|'))
            {
                TemporaryUploadedFiles.Add(new EFTFileInfo(s));
            }
        }
        else if (!string.IsNullOrEmpty(arTemporaryUploadedFiles))
        {
            TemporaryUploadedFiles.Add(new EFTFileInfo(arTemporaryUploadedFiles));
        }
        EFTAdhoc.sendEmailNotifications(TemporaryUserName, TemporaryPassword, To, From, Cc, Bcc, Subject, Body, AllowUploads, SendMeCopy, TemporaryUploadedFiles);
        return true;
    }

    public bool PrepareAccountforTempUpload(string TemporaryUserName)
    {
        EFTAdhoc.PrepareAccountforTempUpload(TemporaryUserName);
        return true;
    }

    public String[] GetDisplayEmail(string id,string email)
    {
        
        // GetFriendlyName is called once for each slot, with its index 1 going to slot 1 and its
        // index 0 to slot 2.
        String[] dataReturn = new String[3];
        dataReturn[0] = id;
        // get the actual email for the id
        dataReturn[1] = EFTAdhoc.GetFriendlyName(email)[1];
        // get the friendly name part for the id
        dataReturn[2] = EFTAdhoc.GetFriendlyName(email)[0];
        return dataReturn;
    }

    public bool isValidEmailDomain(string email)
    {
        return EFTAdhoc.isValidEmailDomain(email);
    }

    public bool isValidEmailAddress(string email)
    {
        return EFTAdhoc.isValidEmailAddress(email);
    }

    public static String GetVersionNumber()
    {
        Assembly HostAssembly;
        String Version;

        HostAssembly = Assembly.Load("Caldavel.EFTAdhoc");
        Version = HostAssembly.GetName().Version.ToString();
        return Version.Split('.')[0] + '.' + Version.Split('.')[1];
    }

}
