/*
 * Reads and updates the satConfiguration section of the application's root web.config. The
 * constructor opens the configuration once, and every member fetches the section from that object,
 * so edits to returned settings stay in memory until SaveSetting or SaveSettings writes the file.
 * The four methods pass any exception to ExceptionManager and return a default instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Configuration;
using CaldaVel.SAT.Configuration;

namespace CaldaVel.SAT.Configuration
{
    public class ConfigurationHelper
    {
        private System.Configuration.Configuration _config;

        public ConfigurationHelper()
        {
            // "~/" maps to the application root, so the site's top-level web.config is opened.
            _config = WebConfigurationManager.OpenWebConfiguration("~/");
        }

        public IAppSetting GetSetting(string key)
        {
            // An unknown key or a failed read returns this fresh element, whose Key and Value are
            // the empty defaults rather than null.
            AppSetting setting = new AppSetting();

            try
            {
                CaldaVel.SAT.Configuration.Section _section = (CaldaVel.SAT.Configuration.Section)_config.GetSection("satConfiguration");

                foreach (AppSetting appSetting in _section.AppSettings)
                {
                    if (appSetting.Key == key)
                    {
                        setting = appSetting;

                        // Stops at the first match, so a duplicate key yields the earliest entry.
                        break;
                    }
                }
            }
            catch (Exception ex) { ExceptionManager.HandleException(ex); }

            return setting;
        }

        public IList<IAppSetting> GetSettings()
        {
            IList<IAppSetting> settings = new List<IAppSetting>();

            try
            {
                CaldaVel.SAT.Configuration.Section _section = (CaldaVel.SAT.Configuration.Section)_config.GetSection("satConfiguration");

                foreach (AppSetting appSetting in _section.AppSettings)
                {
                    settings.Add(appSetting);
                }
            }
            catch (Exception ex) { ExceptionManager.HandleException(ex); }

            return settings;
        }

        public bool SaveSetting(IAppSetting setting)
        {
            try
            {
                CaldaVel.SAT.Configuration.Section _section = (CaldaVel.SAT.Configuration.Section)_config.GetSection("satConfiguration");

                foreach (AppSetting appSetting in _section.AppSettings)
                {
                    // Every entry with a matching key is updated; if none match, nothing changes,
                    // yet Save still runs and true is returned.
                    if (appSetting.Key == setting.Key)
                    {
                        appSetting.Value = setting.Value;
                    }
                }

                _config.Save(ConfigurationSaveMode.Minimal);

                return true;
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleException(ex);
                return false;
            }
        }

        public bool SaveSettings()
        {
            try
            {
                _config.Save(ConfigurationSaveMode.Minimal);

                return true;
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleException(ex);
                return false;
            }
        }

        /// <summary>
        /// These getters have no try block, so a missing or mistyped section makes the property
        /// access throw to the caller.
        /// </summary>
        public string HelpXml
        {
            get
            {
                return ((CaldaVel.SAT.Configuration.Section)_config.GetSection("satConfiguration")).HelpXml;
            }
        }

        public string RequiredFieldsXml
        {
            get
            {
                return ((CaldaVel.SAT.Configuration.Section)_config.GetSection("satConfiguration")).RequiredFieldsXml;
            }
        }

        public string ErrorLogPath
        {
            get
            {
                return ((CaldaVel.SAT.Configuration.Section)_config.GetSection("satConfiguration")).ErrorLogPath;
            }
        }
    }
}
