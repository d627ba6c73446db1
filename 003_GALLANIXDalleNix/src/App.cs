namespace GALLANIX.DalleNix
{
    using System;
    using System.Windows;

    /// <summary>
    /// The program: builds the start's container and the shell, shows the shell in the main
    /// window and closes it on exit.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            var shell = new AppStart().CreateShell();
            app.Exit += (sender, e) => shell.Closing();
            app.Run(new Window { Title = shell.DisplayName, Content = shell });
        }
    }
}
