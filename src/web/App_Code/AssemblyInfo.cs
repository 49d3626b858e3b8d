// The web site's version, which sendmail.GetWebVersionNumber reads from the App_Code assembly.
[assembly: System.Reflection.AssemblyVersion("3.1.1")]
