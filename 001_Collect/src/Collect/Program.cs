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
                using (G game = new G())
                    game.Run();
            }
            catch (Exception e)
            {
                using (var egame = new ErrorGame(e))
                    egame.Run();
            }
        }
    }
}
