using System;

namespace EQEmu_Patcher
{
    /// <summary>
    /// Where the patch steps report: each message is written as one line to standard output.
    /// </summary>
    public static class StatusLibrary
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
