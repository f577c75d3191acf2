/*
 * Names a unit's control fields as string keys, such as switch, mode, wind level, swing, sleep,
 * set temperature, clean and several lock flags. Each value equals its constant name apart from
 * casing, so code that compares keys must use these exact strings.
 */
namespace CentralParse.Constant
{
    public static class SysControlConst
    {
        public const string SWITCH = "Switch";
        public const string MODE = "Mode";
        public const string WINDLEVEL = "WindLevel";
        public const string SWING = "Swing";
        public const string AIRMODE = "AirMode";
        public const string COLATORIUM = "Colatorium";
        public const string SLEEP = "Sleep";
        public const string HEATER = "Heater";
        public const string HEALTH = "Health";
        public const string SETTEM = "SetTem";
        public const string WINDLEVELLOCK = "WindLevelLock";
        public const string SWITCHLOCK = "SwitchLock";
        public const string MODELOCK = "ModeLock";
        public const string SETTEMLOCK = "SetTemLock";
        public const string EELOCK = "EeLock";
        public const string AllLOCK = "AllLock";
        public const string CLEAN = "Clean";
    }
}
