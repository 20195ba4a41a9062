/*
 * Runs a WPF app that hosts a SidebarWindow, appending startup steps to debug_main.log and writing
 * exception text to crash files. Main sets software-only rendering, creates the app (whose
 * constructor installs a dispatcher exception handler) and runs it with the window until Shutdown
 * is called.
 */
using System;
using System.IO;
using System.Windows;

namespace SidebarWPF
{
    public class SidebarApp : Application
    {
        public SidebarApp()
        {
            // Marking the exception handled stops WPF from rethrowing it, then the app shuts down;
            // crash.log is overwritten each time.
            DispatcherUnhandledException += (s, e) =>
            {
                File.WriteAllText("crash.log", e.Exception.ToString());
                e.Handled = true;
                Shutdown();
            };
        }

        [STAThread]
        public static void Main()
        {
            File.AppendAllText("debug_main.log", "Main started\n");
            
            // Covers exceptions from any thread; this handler only logs them.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                File.WriteAllText("crash_domain.log", e.ExceptionObject.ToString());
            };

            try 
            {
                File.AppendAllText("debug_main.log", "Creating app...\n");
                // Set software rendering for compatibility
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

                var app = new SidebarApp();
                // Closing the window will not end Run; only a Shutdown call does.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                
                File.AppendAllText("debug_main.log", "Running app...\n");
                File.AppendAllText("debug_main.log", "Instantiating SidebarWindow...\n");
                var window = new SidebarWindow();
                File.AppendAllText("debug_main.log", "Calling app.Run...\n");
                app.Run(window);
                File.AppendAllText("debug_main.log", "Run finished\n");
            }
            catch (Exception ex)
            {
                // Also catches failures while constructing the window.
                File.WriteAllText("crash_main.log", ex.ToString());
            }
        }
    }
}
