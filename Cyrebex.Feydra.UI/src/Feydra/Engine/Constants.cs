/*
 * Shared string constants: the application name, used in the log writer's thread and file names,
 * and three data file names.
 */
namespace Cyrebex.Feydra.Engine
{
    static class Constants
    {
        public static readonly string APP_NAME = "Feydra";
        public static readonly string SETTINGS_FILE = "Settings.dat";
        public static readonly string LICENSES_FILE = "Licenses.dat";
        public static readonly string USERS_FILE = "Users.dat";
    }
}
