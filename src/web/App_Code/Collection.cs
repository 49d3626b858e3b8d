/*
 * Holds the appSettings child elements of the section, creating an AppSetting for each entry read
 * and letting Insert add one through BaseAdd.
 */
using System.Configuration;

namespace CaldaVel.SAT.Configuration
{
    public class Collection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new AppSetting();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((AppSetting)element);
        }

        public void Insert(AppSetting element)
        {
            BaseAdd(element);
        }
    }
}
