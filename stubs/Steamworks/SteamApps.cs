// Stand-in for Steamworks.NET's apps interface (SteamApps): the launch command line is this process's arguments.
using System;
using System.Linq;

namespace Steamworks
{
    public static class SteamApps
    {
        public static int GetLaunchCommandLine(out string pszCommandLine, int cubCommandLine)
        {
            string line = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
            if (cubCommandLine > 0 && line.Length >= cubCommandLine)
            {
                line = line.Substring(0, cubCommandLine - 1);
            }

            pszCommandLine = line;
            return line.Length;
        }
    }
}
