using Tipper;

namespace Puzziball
{
    /// <summary>
    ///  The main application.
    /// </summary>
    public class AppMain
    {
        /// <summary>
        /// Every start-up argument goes unchanged to Tipper.AppMain.Main.
        /// </summary>
        public static void Main(string[] args)
        {
            Tipper.AppMain.Main(args);
        }
    }
}
