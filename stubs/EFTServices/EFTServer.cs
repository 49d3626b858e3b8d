// Stand-in for the EFT server's admin API (the EFT file-transfer server can't be had here).
// It keeps the server's state - sites, user setting templates, users, folders, permissions, ARM audit rows and
// the day the trial started - in one XML file, the one that <appSettings> "EFTServerDataFile" names
// (a path starting with ~/ is taken from the application's folder). Asked about the SAT licence, it always
// answers "not registered".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace CaldaVel.EFTServices
{
    public enum PasswordType
    {
        Regular,
        OneTimePassword
    }

    [Flags]
    public enum PermissionsTypes
    {
        FileUpload = 1,
        FileDownload = 2,
        FileRename = 4,
        FileDelete = 8,
        FileAppend = 16,
        DirCreate = 32,
        DirDelete = 64,
        DirList = 128,
        DirShowHidden = 256,
        DirShowReadOnly = 512,
        DirShowInList = 1024
    }

    /// <summary>A setting that a user inherits from its template unless it is set on the user.</summary>
    public class InheritedSetting
    {
        public bool Inherited = true;
        public bool Value;
        public bool AllowChange = true;

        public void SetValue(bool newValue, bool allowChange)
        {
            Inherited = false;
            Value = newValue;
            AllowChange = allowChange;
        }
    }

    /// <summary>The permissions of one client on one folder.</summary>
    public class PermissionSet
    {
        public string Folder { get; set; }
        public string Client { get; set; }
        public bool FileUpload { get; set; }
        public bool FileDownload { get; set; }
        public bool FileRename { get; set; }
        public bool FileDelete { get; set; }
        public bool FileAppend { get; set; }
        public bool DirCreate { get; set; }
        public bool DirDelete { get; set; }
        public bool DirList { get; set; }
        public bool DirShowHidden { get; set; }
        public bool DirShowInList { get; set; }
        public bool DirShowReadOnly { get; set; }
    }

    /// <summary>The server's data file, read and written whole under one lock.</summary>
    internal static class Store
    {
        private static readonly object fileLock = new object();

        internal static string Path
        {
            get
            {
                string path = ConfigurationManager.AppSettings["EFTServerDataFile"];
                if (string.IsNullOrEmpty(path)) throw new ConfigurationErrorsException("appSettings EFTServerDataFile is not set.");
                return path.StartsWith("~/") ? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Substring(2)) : path;
            }
        }

        internal static T Read<T>(Func<XElement, T> read)
        {
            lock (fileLock)
            {
                return read(XDocument.Load(Path).Root);
            }
        }

        internal static void Update(Action<XElement> update)
        {
            lock (fileLock)
            {
                XDocument doc = XDocument.Load(Path);
                update(doc.Root);
                doc.Save(Path);
            }
        }

        internal static XElement Site(XElement root, string site)
        {
            XElement element = root.Elements("site").FirstOrDefault(s => (string)s.Attribute("name") == site);
            if (element == null) throw new InvalidOperationException(string.Format("Site '{0}' doesn't exist.", site));
            return element;
        }

        internal static XElement Find(XElement site, string kind, string name)
        {
            return site.Elements(kind).FirstOrDefault(e => string.Equals((string)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static string Hash(string user, string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(user.ToLowerInvariant() + ":" + password)));
            }
        }
    }

    public class Server
    {
        private const int TrialPeriodDays = 30;

        public bool SiteExist(string siteName)
        {
            return Store.Read(root => root.Elements("site").Any(s => (string)s.Attribute("name") == siteName));
        }

        public bool IsARMEnabled
        {
            get { return Store.Read(root => (bool?)root.Attribute("armEnabled") ?? false); }
        }

        public void AuditSATTransaction(string msgId, string from, string subject, string body, string userName, string password, string siteName, int expiryDays, string remoteIP, string reserved)
        {
            Audit(new XElement("transaction", new XAttribute("id", msgId), new XAttribute("from", from), new XAttribute("subject", subject),
                new XAttribute("body", body), new XAttribute("user", userName), new XAttribute("password", password), new XAttribute("site", siteName),
                new XAttribute("expiryDays", expiryDays), new XAttribute("ip", remoteIP ?? ""), new XAttribute("time", DateTime.Now)));
        }

        public void AuditSATFile(string msgId, string fileName, long size)
        {
            Audit(new XElement("file", new XAttribute("transaction", msgId), new XAttribute("name", fileName), new XAttribute("size", size)));
        }

        public void AuditSATEmail(string msgId, string email, int type)
        {
            Audit(new XElement("email", new XAttribute("transaction", msgId), new XAttribute("address", email), new XAttribute("type", type)));
        }

        private void Audit(XElement row)
        {
            Store.Update(root =>
            {
                if (!((bool?)root.Attribute("armEnabled") ?? false)) throw new InvalidOperationException("ARM is not enabled on this server.");
                if (root.Element("arm") == null) root.Add(new XElement("arm"));
                root.Element("arm").Add(row);
            });
        }

        /// <summary>The server registers no SAT licence: it always answers no.</summary>
        public bool IsModuleRegistered(string module)
        {
            return false;
        }

        /// <summary>The end of the module's trial; the trial starts the first time the server is asked.</summary>
        public DateTime GetTrialExpirationDate(string module)
        {
            string started = Store.Read(root => (string)root.Attribute("trialStarted"));
            if (started == null)
            {
                started = DateTime.Today.ToString("yyyy-MM-dd");
                Store.Update(root => root.SetAttributeValue("trialStarted", started));
            }
            return DateTime.Parse(started).AddDays(TrialPeriodDays);
        }
    }

    public class Site
    {
        private readonly string name;

        public Site(string name)
        {
            this.name = name;
        }

        public bool Exist()
        {
            return new Server().SiteExist(name);
        }

        public bool ValidatePassword(string userName, string password)
        {
            return Store.Read(root =>
            {
                XElement user = Store.Find(Store.Site(root, name), "user", userName);
                return user != null && (string)user.Attribute("passwordHash") == Store.Hash(userName, password);
            });
        }

        public void ChangeUserPassword(string userName, string newPassword)
        {
            Store.Update(root =>
            {
                XElement user = Store.Find(Store.Site(root, name), "user", userName);
                if (user == null) throw new InvalidOperationException(string.Format("User '{0}' doesn't exist.", userName));
                user.SetAttributeValue("passwordHash", Store.Hash(userName, newPassword));
            });
        }

        /// <summary>A new random password that holds upper and lower case letters, digits and symbols.</summary>
        public string CreateComplexPassword(string userName, string settingsTemplate)
        {
            string[] sets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!#$%*+-?@_" };
            char[] password = new char[12];
            byte[] random = new byte[password.Length * 2];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            for (int i = 0; i < password.Length; i++)
            {
                string set = sets[i < sets.Length ? i : random[i * 2] % sets.Length];
                password[i] = set[random[i * 2 + 1] % set.Length];
            }
            return new string(password.OrderBy(c => Guid.NewGuid()).ToArray());
        }

        public void SetPermissions(PermissionSet permissions, bool removeInherited)
        {
            Store.Update(root =>
            {
                XElement site = Store.Site(root, name);
                site.Elements("permission").Where(p => (string)p.Attribute("folder") == permissions.Folder && (string)p.Attribute("client") == permissions.Client).Remove();
                XElement row = new XElement("permission", new XAttribute("folder", permissions.Folder), new XAttribute("client", permissions.Client),
                    new XAttribute("removeInherited", removeInherited));
                foreach (PermissionsTypes type in Enum.GetValues(typeof(PermissionsTypes)))
                {
                    row.SetAttributeValue(type.ToString(), typeof(PermissionSet).GetProperty(type.ToString()).GetValue(permissions));
                }
                site.Add(row);
            });
        }

        public bool doesFolderExist(string path)
        {
            return Store.Read(root => Store.Site(root, name).Elements("folder").Any(f => (string)f.Attribute("path") == path));
        }

        public void CreatePhysicalFolder(string path)
        {
            Store.Update(root => AddFolder(Store.Site(root, name), path));
        }

        internal static void AddFolder(XElement site, string path)
        {
            if (!site.Elements("folder").Any(f => (string)f.Attribute("path") == path)) site.Add(new XElement("folder", new XAttribute("path", path)));
        }

        public static bool isOn(ref int permissionMask, PermissionsTypes permission)
        {
            return (permissionMask & (int)permission) != 0;
        }

        /// <summary>Combines the two masks with the operator (AND or OR), then reads the permission's bit.</summary>
        public static bool isOn(ref int permissionMask, ref int otherPermissionMask, string permissionOperator, PermissionsTypes permission)
        {
            int mask;
            switch ((permissionOperator ?? "").Trim().ToUpperInvariant())
            {
                case "AND": mask = permissionMask & otherPermissionMask; break;
                case "OR": mask = permissionMask | otherPermissionMask; break;
                default: throw new ArgumentException(string.Format("Unknown permission operator '{0}'.", permissionOperator));
            }
            return isOn(ref mask, permission);
        }
    }

    public class UserTemplate
    {
        private readonly string site;

        public UserTemplate(string site, string name)
        {
            this.site = site;
            Name = name;
        }

        public string Name { get; private set; }
        public bool HasHomeFolder { get; set; }
        public string HomeFolder { get; set; }
        public bool IsEnable { get; set; }
        public string Description { get; set; }
        public bool AllowChangePassword { get; set; }

        public bool Exist()
        {
            return Store.Read(root => Store.Find(Store.Site(root, site), "template", Name) != null);
        }

        public void Load()
        {
            Store.Read(root =>
            {
                XElement template = Store.Find(Store.Site(root, site), "template", Name);
                if (template == null) throw new InvalidOperationException(string.Format("User Settings Template '{0}' doesn't exist.", Name));
                HasHomeFolder = (bool?)template.Attribute("hasHomeFolder") ?? false;
                HomeFolder = (string)template.Attribute("homeFolder") ?? "";
                IsEnable = (bool?)template.Attribute("enabled") ?? true;
                Description = (string)template.Attribute("description") ?? "";
                AllowChangePassword = (bool?)template.Attribute("allowChangePassword") ?? true;
                return true;
            });
        }

        public void SaveGeneralSettings()
        {
            Store.Update(root =>
            {
                XElement siteElement = Store.Site(root, site);
                XElement template = Store.Find(siteElement, "template", Name);
                if (template == null) siteElement.Add(template = new XElement("template", new XAttribute("name", Name)));
                template.SetAttributeValue("hasHomeFolder", HasHomeFolder);
                template.SetAttributeValue("homeFolder", HomeFolder ?? "");
                template.SetAttributeValue("enabled", IsEnable);
                template.SetAttributeValue("description", Description ?? "");
                template.SetAttributeValue("allowChangePassword", AllowChangePassword);
            });
        }

        public List<string> GetUserNames()
        {
            return Store.Read(root => Store.Site(root, site).Elements("user")
                .Where(u => string.Equals((string)u.Attribute("UserSettingTemplate"), Name, StringComparison.OrdinalIgnoreCase))
                .Select(u => (string)u.Attribute("name")).ToList());
        }
    }

    public class User
    {
        private static readonly string[] TextSettings = { "UserSettingTemplate", "FullName", "HomeFolder", "Email", "Description", "Phone", "Fax", "CustomField1", "CustomField2", "CustomField3", "Comments" };
        private static readonly string[] InheritedSettings = { "Expire", "Enable", "HasHomeFolder", "IsHomeFolderRoot" };
        private readonly string site;

        public User(string site, string userName)
        {
            this.site = site;
            UserName = userName;
            Expire = new InheritedSetting();
            Enable = new InheritedSetting();
            HasHomeFolder = new InheritedSetting();
            IsHomeFolderRoot = new InheritedSetting();
        }

        public string UserName { get; private set; }
        public string UserSettingTemplate { get; set; }
        public string FullName { get; set; }
        public string HomeFolder { get; set; }
        public string Email { get; set; }
        public string Description { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string Comments { get; set; }
        public InheritedSetting Expire { get; private set; }
        public InheritedSetting Enable { get; private set; }
        public InheritedSetting HasHomeFolder { get; private set; }
        public InheritedSetting IsHomeFolderRoot { get; private set; }
        public DateTime ExpirationDate { get; set; }
        public bool AutoAssignFolder { get; set; }
        public PasswordType Passwordtype { get; set; }

        /// <summary>A new password, stored at the next SaveGeneralSettings.</summary>
        public string Password { get; set; }

        public bool Exist()
        {
            return Store.Read(root => Store.Find(Store.Site(root, site), "user", UserName) != null);
        }

        public void LoadGeneralSettings()
        {
            Store.Read(root =>
            {
                XElement user = Store.Find(Store.Site(root, site), "user", UserName);
                if (user == null) throw new InvalidOperationException(string.Format("User '{0}' doesn't exist on site '{1}'.", UserName, site));
                foreach (string setting in TextSettings)
                {
                    GetType().GetProperty(setting).SetValue(this, (string)user.Attribute(setting) ?? "");
                }
                foreach (string setting in InheritedSettings)
                {
                    InheritedSetting value = (InheritedSetting)GetType().GetProperty(setting).GetValue(this);
                    value.Value = (bool?)user.Attribute(setting) ?? false;
                    value.Inherited = (bool?)user.Attribute(setting + "Inherited") ?? true;
                }
                ExpirationDate = (DateTime?)user.Attribute("ExpirationDate") ?? DateTime.MaxValue;
                AutoAssignFolder = (bool?)user.Attribute("AutoAssignFolder") ?? false;
                Passwordtype = (PasswordType)Enum.Parse(typeof(PasswordType), (string)user.Attribute("Passwordtype") ?? "Regular");
                return true;
            });
        }

        /// <summary>Creates the user, or updates it; an auto-assigned home folder is created with it.</summary>
        public void SaveGeneralSettings()
        {
            Store.Update(root =>
            {
                XElement siteElement = Store.Site(root, site);
                XElement user = Store.Find(siteElement, "user", UserName);
                if (user == null) siteElement.Add(user = new XElement("user", new XAttribute("name", UserName)));
                foreach (string setting in TextSettings)
                {
                    user.SetAttributeValue(setting, GetType().GetProperty(setting).GetValue(this) ?? "");
                }
                foreach (string setting in InheritedSettings)
                {
                    InheritedSetting value = (InheritedSetting)GetType().GetProperty(setting).GetValue(this);
                    user.SetAttributeValue(setting, value.Value);
                    user.SetAttributeValue(setting + "Inherited", value.Inherited);
                }
                user.SetAttributeValue("ExpirationDate", ExpirationDate.ToString("yyyy-MM-dd"));
                user.SetAttributeValue("AutoAssignFolder", AutoAssignFolder);
                user.SetAttributeValue("Passwordtype", Passwordtype);
                if (Password != null) user.SetAttributeValue("passwordHash", Store.Hash(UserName, Password));
                if (AutoAssignFolder && !string.IsNullOrEmpty(HomeFolder)) Site.AddFolder(siteElement, HomeFolder);
            });
            Password = null;
        }
    }
}
