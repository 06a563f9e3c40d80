using System;

namespace Collect
{
    /// <summary>
    /// The main class.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Any exception escaping the game is shown by ErrorGame instead of ending the process.
            try
            {
                // Not disposed: on MonoGame, a game disposed after its Run threw leaves no window
                // that ErrorGame could open.
                new G().Run();
            }
            catch (Exception e)
            {
                using (var egame = new ErrorGame(e))
                    egame.Run();
            }
        }
    }
}
