/*
 * Maps one configuration element with required key and value attributes onto IAppSetting, storing
 * both in the ConfigurationElement indexer.
 */
using System.Configuration;

namespace CaldaVel.SAT.Configuration
{
    public class AppSetting : ConfigurationElement, IAppSetting
    {
        [ConfigurationProperty("key", DefaultValue = "", IsRequired = true)]
        public string Key
        {
            get
            {
                return (string)this["key"];
            }
            set
            {
                // Writing through the indexer marks the element modified, so a later Save of its
                // configuration writes the change.
                this["key"] = value;
            }
        }

        [ConfigurationProperty("value", DefaultValue = "", IsRequired = true)]
        public string Value
        {
            get
            {
                return (string)this["value"];
            }
            set
            {
                this["value"] = value;
            }
        }
    }
}
