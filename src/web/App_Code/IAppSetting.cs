/*
 * Key and value pair contract implemented by the configuration element AppSetting.
 */
namespace CaldaVel.SAT.Configuration
{
    public interface IAppSetting
    {
        string Key { get; set; }

        string Value { get; set; }
    }
}
