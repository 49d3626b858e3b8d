/*
 * Defines the satConfiguration section read by ConfigurationHelper: an appSettings collection of
 * key and value elements plus helpXml, requiredFieldsXml and errorLogPath attributes, the last
 * naming the file ExceptionManager appends errors to.
 */
using System.Configuration;

namespace CaldaVel.SAT.Configuration
{
    public class Section : ConfigurationSection
    {
        /// <summary>
        /// The collection comes from the section's own indexer, so ConfigurationHelper edits
        /// entries in place before saving.
        /// </summary>
        [ConfigurationProperty("appSettings")]
        public Collection AppSettings
        {
            get
            {
                return (Collection)this["appSettings"];
            }
        }

        [ConfigurationProperty("helpXml")]
        public string HelpXml
        {
            get
            {
                return (string)this["helpXml"];
            }
        }

        [ConfigurationProperty("requiredFieldsXml")]
        public string RequiredFieldsXml
        {
            get
            {
                return (string)this["requiredFieldsXml"];
            }
        }

        [ConfigurationProperty("errorLogPath")]
        public string ErrorLogPath
        {
            get
            {
                return (string)this["errorLogPath"];
            }
        }
    }
}
