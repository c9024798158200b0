/*
 * Runs verification when started with exactly --verify and one further argument; otherwise it
 * opens the setup window.
 */
namespace Valdevel.Setup;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--verify")
        {
            Verification.Run(args[1]);
            return;
        }
        Application.Run(new SetupForm(false));
    }
}
