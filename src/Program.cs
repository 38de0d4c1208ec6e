using System.IO;

namespace EQEmu_Patcher
{
    public static class Program
    {
        /// <summary>
        /// Patches the game folder given as the first argument, or the current directory when
        /// none is given.
        /// </summary>
        public static void Main(string[] args)
        {
            UiPatch.Apply(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        }
    }
}
