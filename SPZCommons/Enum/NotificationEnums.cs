/*
 * Declares two small enums, for notification sounds and ITC state, each numbered from 0.
 */
namespace SPZCommons.Enum
{
    public enum ESPZNotificationSounds
    {
        General,
        Whitelist,
        Blacklist,
        ECV
    }
    public enum ESPZItcState
    {
        Disabled,
        Enabled,
        Manual
    }
}
